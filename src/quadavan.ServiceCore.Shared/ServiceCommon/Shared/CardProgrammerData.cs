/*
 * Card programmer settings: a security password and optional ProgrammerSettings. These hold a
 * password-lock switch, four int security codes and a list of site code ranges. Each SiteCodeLimit
 * is a Minimum and Maximum pair, and nothing here checks that Minimum is not above Maximum.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon.Shared
{
    public class CardProgrammerData
    {
        public string? SecurityPassword { get; set; }

        public ProgrammerSettings? ProgrammerSettings { get; set; }
    }


    public class ProgrammerSettings
    {

        public bool CardPasswordLock { get; set; }
       
        public int CardSecurityCode1 { get; set; }
       
        public int CardSecurityCode2 { get; set; }

        public int CardSecurityCode3 { get; set; }

        public int CardSecurityCode4 { get; set; }

        public IList<SiteCodeLimit> SiteCodeLimits { get; set; }

    }

    public class SiteCodeLimit {

        public int Minimum { get; set; }

        public int Maximum { get; set; }
    };

}
