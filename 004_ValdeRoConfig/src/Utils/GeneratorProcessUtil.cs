/*
 * Launches the generator executable as an external process. The executable's folder is chosen by
 * file version from configuration. StartGenerator builds the full argument string from the
 * request. DebugStartGenerator passes only the mapping id and forwards the process's output and
 * error text to the supplied callbacks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ValdeRo.Utility;
using System.Diagnostics;

namespace ValdeRo.Config.Utils;

public static class GeneratorProcessUtil
{
  public const string GENERATOR_SUCCESS_RESPONSE = "generator success";
  public const string GENERATOR_EXE_PATH = "ValdeRo.Generator.exe";
  public static void StartGenerator(string genSourceDir, string shortcutMappingId, int revNum, bool basicLinks, bool forceFullRegen, string? singlePageId, int fileVersion, bool customLogin, bool allowOnDemand = false)
  {
    // With custom login, a configured live generator version replaces the requested one; if none
    // is configured, the requested version stays.
    if (customLogin) {
      fileVersion = AxConfig.Current.LiveGenVersion ?? fileVersion;
    }

    // Example: id "m1", basicLinks false, revNum 5 and the other flags off give "m1
    // basicLinks:False revNum:5 AllowSinglePageGenerator=False". A revNum of -1 is left out.
    var args = customLogin ? $"customlogin:{shortcutMappingId}" : shortcutMappingId.ToString();
    args += $" basicLinks:{basicLinks}";
    if (revNum != -1)
    {
      args += $" revNum:{revNum}";
    }
    if (forceFullRegen)
    {
      args += $" forceFullRegen:{forceFullRegen}";
    }
    if (!string.IsNullOrEmpty(singlePageId))
    {
      args += $" singlePage:{singlePageId}";
    }
    args += $" AllowSinglePageGenerator={allowOnDemand}";

    var relativeGeneratorPath = AxConfig.Current.GetGeneratorFolderName(fileVersion, genSourceDir);
    var isDev = false; //To test, set this to true and set project to ValdeRo.Generator
    // On-premises the configured folder path is used as given; otherwise it is resolved against
    // the parent of genSourceDir. Path separators are Windows backslashes.
    var generatorFile = new FileInfo((AxConfig.ON_PREM && !isDev ? relativeGeneratorPath : Path.GetFullPath(Path.Combine(genSourceDir, "..\\", relativeGeneratorPath))) + $"\\{GENERATOR_EXE_PATH}");

    var processOptions = new ProcessOptions { WorkingDirectory = generatorFile.DirectoryName };
    if (AxConfig.ON_PREM) {
      processOptions.PriorityClass = ProcessPriorityClass.BelowNormal;
    }
    ExternalProcessUtil.StartProcess(
      generatorFile.FullName,
      args,
      processOptions: processOptions
    );
  }

  public static void DebugStartGenerator(string shortcutMappingId, int? fileVersion, Func<string, Task> stdOutConsumer, Func<string, Task> stdErrConsumer, string contentRootPath)
  {
    // A null file version falls back to 32767 when picking the generator folder.
    var relativeGeneratorPath = AxConfig.Current.GetGeneratorFolderName(fileVersion ?? 32767, contentRootPath);
    var isDev = false;
    var generatorFile = new FileInfo((AxConfig.ON_PREM && !isDev ? relativeGeneratorPath : contentRootPath + "\\..\\" + relativeGeneratorPath) + $"\\{GENERATOR_EXE_PATH}");
    var processOptions = new ProcessOptions { WorkingDirectory = generatorFile.DirectoryName };

    ExternalProcessUtil.StartProcess(
      generatorFile.FullName,
      shortcutMappingId,
      async (output) => await stdOutConsumer(output),
      async (error) => await stdErrConsumer(error),
      processOptions);
  }

}
