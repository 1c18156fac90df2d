using System;

namespace Matrox
{
    /// <summary>
    /// Options of an update, as given by --update=N and the other command line options.
    /// </summary>
    [Flags]
    public enum UpdateParameters
    {
        Default = 0,
        UpdateAllSelectedComponents = 0x1,
        ProductionUpdate = 0x2,
        ResetConfigurationSettings = 0x4,
        ForceParFileUpdate = 0x8,
        ExcludeParFileUpdate = 0x10,
        ConfigRestore = 0x20,
        CloudUpdate = 0x40,
        NotifyUsbBeforeReboot = 0x80,
        ExtraLogging = 0x100,
        SetBrand = 0x200,
        DoNothing = 0xC00
    }
}
