/*
 * Supplies a fixed, ordered list of credit entries, each with a name, a website and a licence
 * text. The first entry comes from string resources, with its name formatted using the running
 * assembly's version. The others name third-party libraries, and each one's licence text is looked
 * up in a resource table under a key equal to the entry's name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Launcher.Properties;

namespace Launcher;

public class License
{
    public string Name { get; set; }
    public string LicenseText { get; set; }
    public string Website { get; set; }

    /// <summary>
    /// Filled once by the static initializer when the class is first used.
    /// ResourceManager.GetObject returns null for an unknown key, so a missing text leaves
    /// LicenseText null instead of throwing. The field is public and assignable, so every caller
    /// shares the same list and can change it.
    /// </summary>
    public static List<License> LicenseList = new List<License>
    {
        new License { Name = string.Format(Resources.About_1CGames, Assembly.GetExecutingAssembly().GetName().Version.ToString()), Website = Resources.About_1CWebsite, LicenseText = Resources.About_1CLicense },
        new License { Name = "DotNetZip", Website = "https://github.com/haf/DotNetZip.Semverd", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("DotNetZip") },
        new License { Name = "Hardcodet.NotifyIcon.WPF", Website = "http://www.hardcodet.net/wpf-notifyicon", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("Hardcodet.NotifyIcon.WPF") },
        new License { Name = "Mono.Nat", Website = "https://github.com/alanmcgovern/Mono.Nat", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("Mono.Nat") },
        new License { Name = "MonoTorrent", Website = "https://github.com/alanmcgovern/monotorrent", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("MonoTorrent") },
        new License { Name = "Newtonsoft.Json", Website = "https://www.newtonsoft.com/json", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("Newtonsoft.Json") },
        new License { Name = "ReusableTasks", Website = "https://github.com/alanmcgovern/ReusableTasks", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("ReusableTasks") },
        new License { Name = "Sentry", Website = "https://sentry.io", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("Sentry") },
        new License { Name = "System.Net.WebSockets.Client.Managed", Website = "https://github.com/PingmanTools/System.Net.WebSockets.Client.Managed/", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("System.Net.WebSockets.Client.Managed") },
        new License { Name = "WindowsAPICodePack", Website = "https://github.com/aybe/Windows-API-Code-Pack-1.1", LicenseText = (string)Properties.LicenseText.ResourceManager.GetObject("WindowsAPICodePack") }
    };
}
