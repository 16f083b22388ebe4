/*
 * Plain data holders with no logic: a security password paired with programmer settings, which
 * hold a lock flag, four integer security codes and a list of site code ranges.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class CardProgrammerData
{
    public string SecurityPassword { get; set; }

    public ProgrammerSettings ProgrammerSettings { get; set; }
}

public class ProgrammerSettings
{
    #region Lock Password
    public bool CardPasswordLock { get; set; }

    public int CardSecurityCode1 { get; set; }

    public int CardSecurityCode2 { get; set; }

    public int CardSecurityCode3 { get; set; }

    public int CardSecurityCode4 { get; set; }

    #endregion

    /// <summary>
    /// The element type is nullable, so code reading this list should expect null entries.
    /// </summary>
    public IList<SiteCodeLimit?> SiteCodeLimits { get; set; }
}

public class SiteCodeLimit
{
    public int Minimum { get; set; }
    public int Maximum { get; set; }
}
