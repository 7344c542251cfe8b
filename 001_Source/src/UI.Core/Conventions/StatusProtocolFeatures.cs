using System;

namespace UI.Core.Conventions
{
    /// <summary>Optional features that a device's status protocol offers; commands that need one are created only when it is set.</summary>
    [Flags]
    public enum StatusProtocolFeatures
    {
        None = 0,
        ObdStatus = 1,
        LvCanStatus = 2,
        Tst100LockFunctionality = 4
    }
}
