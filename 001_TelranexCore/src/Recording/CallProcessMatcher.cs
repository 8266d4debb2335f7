/*
 * Decides whether an observed process counts as a call app, comparing names case-insensitively
 * after reducing them to a bare file name without ".exe". A configured ignore set, always
 * including "Telranex", is checked before the call list.
 */
namespace Telranex.Core.Recording;

public sealed class CallProcessMatcher{
  private readonly Dictionary<string,string> calls;
  private readonly HashSet<string> ignored;

  public CallProcessMatcher(IEnumerable<string> callProcesses,IEnumerable<string> ignoreProcesses){
    calls=callProcesses.Select(Normalize).Where(static name=>name.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(static name=>name,static name=>name,StringComparer.OrdinalIgnoreCase);
    ignored=ignoreProcesses.Select(Normalize).Append("Telranex").ToHashSet(StringComparer.OrdinalIgnoreCase);
  }

  public string? Match(string observedProcess){
    var candidate=Normalize(observedProcess);
    if(candidate.Length==0||ignored.Contains(candidate))return null;
    // With no call processes configured, any non-ignored process matches, e.g. "C:\Apps\Foo.EXE"
    // normalizes to "Foo" and returns "Foo.exe".
    if(calls.Count==0)return candidate+".exe";
    // Returns the configured spelling rather than the observed one.
    return calls.TryGetValue(candidate,out var actual)?actual+".exe":null;
  }

  public static string Normalize(string process){
    var name=process.Trim().Replace('\\','/').Split('/').LastOrDefault()??string.Empty;
    return name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)?name[..^4]:name;
  }
}
