/*
 * Exposes a machine's headend id and its list of flags, with a test for whether one flag is
 * present.
 */
using System;
using System.Collections.Generic;

namespace SELREFEN.I2.Util
{
    public interface IMachineConfigManager
    {
        String GetHeadendId();
        IList<String> GetFlags();
        bool HasFlag(string flag);
    }
}
