using System;

static class DesktopConfiguration
{
    // Version and project page of the vJoy virtual joystick driver.
    public const string VJOY_VERSION = "2.2.2.0";
    public const string VJOY_PROJECT_URL = "https://github.com/BrunnerInnovation/vJoy";
}
