/*
 * Registers an NLog layout renderer named "get-log-path" so logging configuration can use
 * ${get-log-path}. The directory is fixed at registration time. It is a set path on Unix, a folder
 * under common application data on Windows, and an empty string on any other platform.
 */
using System;
using System.IO;
using NLog;
using NLog.LayoutRenderers;

namespace ValdeRo.Config.Utils;

public static class NLogLayoutRenderers {
  public static void RegisterAll() {
    AddGetLogPath();
  }

  private static void AddGetLogPath() {
    var logPath = string.Empty;
    switch (Environment.OSVersion.Platform) {
      case PlatformID.Unix:
        logPath = @"/var/log/quaratia";
        break;
      case PlatformID.Win32NT:
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        logPath = Path.Combine(appData, "Quaratia", "Share", "logs");
        break;
    }
    LogManager.Setup()
      .SetupExtensions(b => b.RegisterLayoutRenderer("get-log-path", (logEvent) => logPath));
  }
}
