using System.ComponentModel;
using Newtonsoft.Json;

namespace VirtFsService.Model;

/// <summary>
/// Capture options read from JSON by Newtonsoft.Json.
/// </summary>
public class CapDescriptor
{
    /// <summary>
    /// Triggers a Flexcapture informed cleanup of per-process data prior to starting a process. This
    /// data is typically stored in the virtual profile registry hives.
    /// </summary>
    public bool CleanProfileData { get; set; }
        
    /// <summary>
    /// If true, the system will operate in "copy" mode, which will effectively build a queue
    /// of files to be backed up, calculate their size and any updates, and provide a TCP client
    /// a means of backing up those files in a structured manner. Implemented primarily to support
    /// AppStream 2.0 and Sysprep-style capture applications.
    /// </summary>
    public bool CopyMode { get; set; }
        
    /// <summary>
    /// By default, if symlinks or junction points refer to other areas on disk, the capture
    /// system will "follow" those links when capturing. When this is true, directory symlinks
    /// and junction points will be saved as below, and not followed.
    /// </summary>
    public bool SkipLinks { get; set; }
        
    /// <summary>
    /// Provide a valid security identifier that should be the only accessor of this capture.
    /// </summary>
    public string UserSid { get; set; }
        
    /// <summary>
    /// Semi-colon delimited list of path information: e.g.
    ///
    /// path-to-monitor-for|path-to-capture;path-to-monitor-for|path-to-capture;
    ///
    /// This will specify a forward monitoring path, and a location to redirect any requests to.
    /// For example, given the paths "c:\configfiles|\\server\share", a request to c:\configfiles\filename
    /// would redirect the capture to \\server\share\filename.
    /// </summary>
    public List<string> Paths { get; set; }
        
    /// <summary>
    /// For processes that require dependencies loaded from specific directory locations, but also
    /// do not require absolute paths, this setting will cause the capture system to ignore files
    /// that it determines are dependencies. We may find other ways to detect dependencies, but this
    /// provides a consumer of file system captures a lot of control and confidence in the initial
    /// mapping of the process.
    /// </summary>
    public bool IgnoreDependencies { get; set; }
        
    /// <summary>
    /// For full disk systems, providing a script template to set up the installation script will
    /// disable the backup of any content with the only exception being the registry, which will
    /// still be copied into the volume's metadata stream for recall.
    /// </summary>
    [DefaultValue(-1)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    public int ScriptTemplateProcessId { get; set; }
    
    /// <summary>
    /// If using a script template process ID above, they process id space is reported in the session associated with that process.
    /// This value is redundant to the Process ID field and only used as an atomistic cache for the virtual volume's
    /// metadata process.
    /// </summary>
    [DefaultValue(-1)]
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    public int Session { get; set; }
}
