using System;
using System.Collections.Generic;

namespace ValdeRo.Config;

public static class Constants
{
    public static string RpUserAgentPrefix => "Quaratia RP";
    /// <summary>
    /// const values are copied into calling assemblies at compile time, so changing VERSION takes
    /// effect only once those assemblies are rebuilt.
    /// </summary>
    public const string VERSION = "3.0.0.1";

    public const string COPYRIGHT_YEAR = "2026";
    public const string QUARATIA_ASSEMBLY_COPYRIGHT = "Copyright © " + COPYRIGHT_YEAR + " Quaratia Software Solutions, Inc.";
    public const string QUARATIA_ASSEMBLY_COMPANY = "Quaratia Software Solutions, Inc.";

    public static readonly DateTime MIN_DATE = new DateTime(1900, 1, 1);

    /// <summary>
    /// Entries stop at a dot with no ending, so one entry is a prefix of several domains; for
    /// example, "mail." prefixes both mail.com and mail.co.uk.
    /// </summary>
    public static List<string> PublicEmailDomains = ["gmail.", "hotmail.", "yahoo.", "outlook.", "me.", "icloud.", "live.", "googlemail.", "msn.", "aol.", "comcast.", "cox.", "sbcglobal.", "pm.", "orange.", "wanadoo.", "gmx.", "web.", "qq.", "163.", "126.", "sina.", "ymail.", "naver.", "yandex.", "mail.", "protonmail.", "proton."];

    public const string MatchEmailPattern = @"^(([\w-\+]+\.)+[\w-\+]+|([a-zA-Z]{1}|[\w-\+]{2,}))@" + @"((([0-1]?[0-9]{1,2}|25[0-5]|2[0-4][0-9])\.([0-1]?" + @"[0-9]{1,2}|25[0-5]|2[0-4][0-9])\." + @"([0-1]?[0-9]{1,2}|25[0-5]|2[0-4][0-9])\.([0-1]?" + @"[0-9]{1,2}|25[0-5]|2[0-4][0-9])){1}|([0-9a-zA-Z]+((-[0-9a-zA-Z])|\w)*\.)+[a-zA-Z]{2,30})$";
}
