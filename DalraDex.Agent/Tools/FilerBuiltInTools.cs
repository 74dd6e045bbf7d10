/*
 * Builds the list of tools that the agent's model may call, by turning methods of the passed tool
 * objects into AIFunction instances with AIFunctionFactory.Create. That factory reads each
 * method's name, parameters and description attributes by reflection. Each delegate stays bound to
 * the instance it was taken from, so a call runs against that object's state. File-system, search,
 * URL and shell tools are always present, and each optional group is appended only when its
 * argument is non-null. Callers therefore turn features on or off purely by what they pass in.
 */
using IronHive.Agent.Context;
using Microsoft.Extensions.AI;

namespace DalraDex.Agent.Tools;

public static class FilerBuiltInTools
{
    /// <summary>
    /// fsTools and shellTools are used without null checks, so callers must supply both. Every
    /// other parameter defaults to null, which leaves that group out. The result is a new List on
    /// each call, so callers can add or remove entries without affecting later calls.
    /// </summary>
    public static IList<AITool> GetAll(
        FileSystemTools fsTools,
        ShellTools shellTools,
        OfficeTools? officeTools = null,
        WebSearchTools? webSearchTools = null,
        WebContentTools? webContentTools = null,
        ProcessTools? processTools = null,
        ClipboardTools? clipboardTools = null,
        FileMetadataTools? fileMetadataTools = null,
        FileMonitorTools? fileMonitorTools = null,
        SystemInfoTools? systemInfoTools = null,
        SiteExplorerTools? siteExplorerTools = null,
        ScreenCaptureTools? screenCaptureTools = null,
        OcrTools? ocrTools = null,
        SafetyTools? safetyTools = null,
        WidgetTools? widgetTools = null,
        LocalPluginTools? localPluginTools = null,
        DataAnalysisTools? dataAnalysisTools = null)
    {
        // GlobFiles, GrepFiles and ReadUrlFile are reached through their type names rather than an
        // instance, so they need no argument here. CollectJsonFiles is the only base tool given
        // retrieval hints, built from FileSystemTools.CollectRetrievalAliases with null as the
        // second argument.
        var tools = new List<AITool>
        {
            AIFunctionFactory.Create(fsTools.ReadFile),
            AIFunctionFactory.Create(fsTools.WriteFile),
            AIFunctionFactory.Create(fsTools.EditFile),
            AIFunctionFactory.Create(fsTools.DeleteFile),
            AIFunctionFactory.Create(fsTools.DeleteDirectory),
            AIFunctionFactory.Create(fsTools.MoveFile),
            AIFunctionFactory.Create(fsTools.CopyFile),
            AIFunctionFactory.Create(fsTools.ListDirectory),
            AIFunctionFactory.Create(fsTools.CollectJsonFiles)
                .WithRetrievalHints(FileSystemTools.CollectRetrievalAliases, null),
            AIFunctionFactory.Create(FileSearchTools.GlobFiles),
            AIFunctionFactory.Create(FileSearchTools.GrepFiles),
            AIFunctionFactory.Create(UrlFileTools.ReadUrlFile),
            AIFunctionFactory.Create(shellTools.ExecuteCommand),
        };

        // Each optional group below follows the same rule: a null instance adds nothing, and a
        // non-null one adds all of its listed methods. Entries are appended in code order, so the
        // final list order mirrors this method.
        if (officeTools is not null)
            tools.Add(AIFunctionFactory.Create(officeTools.ReadOfficeDocument));

        if (webSearchTools is not null)
            tools.Add(AIFunctionFactory.Create(webSearchTools.SearchWeb));

        // Page fetching and site crawling come from the same instance and are enabled or disabled
        // together.
        if (webContentTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(webContentTools.FetchWebPage));
            tools.Add(AIFunctionFactory.Create(webContentTools.CrawlWebsite));
        }

        // Passing a process tools instance exposes all seven process operations at once, including
        // KillProcessTree; none of them can be enabled alone here.
        if (processTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(processTools.ListProcesses));
            tools.Add(AIFunctionFactory.Create(processTools.GetProcessInfo));
            tools.Add(AIFunctionFactory.Create(processTools.CheckProcess));
            tools.Add(AIFunctionFactory.Create(processTools.CheckFileLock));
            tools.Add(AIFunctionFactory.Create(processTools.FindProcessByPort));
            tools.Add(AIFunctionFactory.Create(processTools.KillProcessTree));
            tools.Add(AIFunctionFactory.Create(processTools.WaitForProcessExit));
        }

        if (clipboardTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(clipboardTools.GetClipboard));
            tools.Add(AIFunctionFactory.Create(clipboardTools.SetClipboard));
            tools.Add(AIFunctionFactory.Create(clipboardTools.GetClipboardImage));
            tools.Add(AIFunctionFactory.Create(clipboardTools.GetClipboardFiles));
            tools.Add(AIFunctionFactory.Create(clipboardTools.GetClipboardFormats));
        }

        if (fileMetadataTools is not null)
        {
            // GetFileMetadata gets retrieval hints in the same way as CollectJsonFiles, using
            // FileMetadataTools.RetrievalAliases and null. The hash and directory-size tools get
            // no hints.
            tools.Add(AIFunctionFactory.Create(fileMetadataTools.GetFileMetadata)
                .WithRetrievalHints(FileMetadataTools.RetrievalAliases, null));
            tools.Add(AIFunctionFactory.Create(fileMetadataTools.ComputeFileHash));
            tools.Add(AIFunctionFactory.Create(fileMetadataTools.AnalyzeDirectorySize));
        }

        if (fileMonitorTools is not null)
        {
            // Start, stop, event and listing tools share one instance, so monitors started by one
            // call are visible to the others.
            tools.Add(AIFunctionFactory.Create(fileMonitorTools.StartMonitor));
            tools.Add(AIFunctionFactory.Create(fileMonitorTools.StopMonitor));
            tools.Add(AIFunctionFactory.Create(fileMonitorTools.GetMonitorEvents));
            tools.Add(AIFunctionFactory.Create(fileMonitorTools.ListMonitors));
        }

        if (systemInfoTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(systemInfoTools.GetSystemInfo));
            tools.Add(AIFunctionFactory.Create(systemInfoTools.GetEnvironmentVariable));
            tools.Add(AIFunctionFactory.Create(systemInfoTools.ListEnvironmentVariables));
        }

        if (siteExplorerTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(siteExplorerTools.CheckRobots));
            tools.Add(AIFunctionFactory.Create(siteExplorerTools.GetSitemap));
        }

        if (screenCaptureTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(screenCaptureTools.CaptureScreen));
            tools.Add(AIFunctionFactory.Create(screenCaptureTools.CaptureScreenRegion));
            tools.Add(AIFunctionFactory.Create(screenCaptureTools.CaptureWindow));
            tools.Add(AIFunctionFactory.Create(screenCaptureTools.CaptureMonitor));
        }

        if (ocrTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(ocrTools.ReadScreenText));
            tools.Add(AIFunctionFactory.Create(ocrTools.ReadScreenRegionText));
            tools.Add(AIFunctionFactory.Create(ocrTools.ReadImageText));
            tools.Add(AIFunctionFactory.Create(ocrTools.ReadScreenTextDetailed));
        }

        // Emergency stop and resume are registered as tools like any other, so the model itself
        // can invoke them when a safety instance is supplied.
        if (safetyTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(safetyTools.GetSafetyStatus));
            tools.Add(AIFunctionFactory.Create(safetyTools.TriggerEmergencyStop));
            tools.Add(AIFunctionFactory.Create(safetyTools.ResumeOperations));
        }

        if (widgetTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(widgetTools.ListWidgets));
            tools.Add(AIFunctionFactory.Create(widgetTools.GetWidgetTemplate));
            tools.Add(AIFunctionFactory.Create(widgetTools.ValidateWidgetSpec));
            tools.Add(AIFunctionFactory.Create(widgetTools.SuggestWidget));
        }

        if (localPluginTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(localPluginTools.ListLocalPlugins));
            tools.Add(AIFunctionFactory.Create(localPluginTools.RunLocalPlugin));
        }

        // The data analysis group contributes a single tool.
        if (dataAnalysisTools is not null)
        {
            tools.Add(AIFunctionFactory.Create(dataAnalysisTools.AnalyzeDataFile));
        }

        return tools;
    }
}
