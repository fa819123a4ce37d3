/*
 * Gathers product labels read once from application settings when the class is first used, plus a
 * few fixed strings.
 */
using System;
using PrinoVex.UIFramework;


namespace PrinoVex.Recovery.NTFSPartition
{
    internal class Message
    {
        internal static string PRODUCTNAME;
        internal static string VERSIONNUMBER;
        internal static string VERSIONTYPE;
        internal static string WEBSITE;
        internal static string SUPPORT;
        internal static string TITLE;
        internal static string CAPTION;
        internal static string ONLINEBUYSITE;
        internal static string WITHOUTDEL;
        internal static string WITHDEL;
        internal static string FORMAT;
        internal static string COMPANYNAME;
        /// <summary>
        /// Runs once, before any field is first read, so the settings are looked up only then and
        /// later changes to them are not picked up.
        /// </summary>
        static Message()
        {
            PRODUCTNAME = PrinoVex.UIFramework.Settings.GetSettingValue("AppName");
            VERSIONNUMBER = PrinoVex.UIFramework.Settings.GetSettingValue("Version");
            VERSIONTYPE = "";
            WEBSITE = PrinoVex.UIFramework.Settings.GetSettingValue("Site");
            SUPPORT = PrinoVex.UIFramework.Settings.GetSettingValue("OnlineSupport");

            // Built from the name and version read just above, so these lines must follow those
            // lookups; a name "X" and version "2" give "X 2".
            TITLE = PRODUCTNAME + " " + VERSIONNUMBER;
            CAPTION = PRODUCTNAME + " " + VERSIONNUMBER;

            ONLINEBUYSITE = PrinoVex.UIFramework.Settings.GetSettingValue("BuyOnline");

            // Each of these three holds its own name as text.
            WITHOUTDEL = "WITHOUTDEL";
            WITHDEL = "WITHDEL";
            FORMAT = "FORMAT";
            COMPANYNAME = "PrinoVex";
        }
    }
}
