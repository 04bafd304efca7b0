/*
 * Turns subtitle and plain-text transcripts into timed cues, finds a transcript file stored beside
 * a media file, condenses probe JSON (a "format" object and a "streams" array) into duration,
 * format, size and per-stream details, and builds multipart/form-data bodies for uploading audio.
 * ParseTranscript relies on the generated regexes at the bottom and on Seconds and CleanCue.
 * SummarizeProbe reads every value through Number, Text and Fps, which return null for anything
 * absent or unparsable. The records and options class carry requests, extracted-frame results and
 * transcription service settings.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;
namespace AgentPlatform.Tools.Toolkit;
public sealed record TranscribeAudioRequest(string Path, string? Language = null);
/// <summary>
/// JsonIgnore keeps the artifact reference out of serialized output, while the artifact is still
/// exposed through IToolOutputArtifact.
/// </summary>
public sealed record FrameResult(string Path, double At, ArtifactId ArtifactId, string MediaType, long Bytes, int? Width, int? Height, [property: JsonIgnore] ArtifactReference? OutputArtifact) : IToolOutputArtifact;
public sealed class TranscriptionOptions { public required string BaseUrl { get; init; } public required string Model { get; init; } public string? ApiKey { get; init; } public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(300); }
public static partial class MediaFiles
{
 public const int MaxTranscriptChars=64000; public const long MaxTranscribeBytes=25_000_000;
 public static readonly SandboxLimits Limits=new(TimeSpan.FromSeconds(120),2_000_000,16,1024);
 public static readonly IReadOnlyList<string> TranscriptExtensions=[".srt",".vtt",".txt"];
 /// <summary>
 /// The ordinal comparer makes keys case-sensitive, so an extension such as ".MP3" must be
 /// lowercased before lookup.
 /// </summary>
 public static readonly IReadOnlyDictionary<string,string> AudioTypes=new SortedDictionary<string,string>(StringComparer.Ordinal){[".mp3"]="audio/mpeg",[".mp4"]="video/mp4",[".mpeg"]="video/mpeg",[".mpga"]="audio/mpeg",[".m4a"]="audio/mp4",[".wav"]="audio/wav",[".webm"]="audio/webm",[".ogg"]="audio/ogg",[".flac"]="audio/flac"};
 /// <summary>
 /// Gives a path only when resolution changed the bare program name and that file exists; otherwise
 /// null.
 /// </summary>
 public static string? Which(string program,string path)=>LocalProcessSandboxExecutor.ResolveExecutable(program,path) is var found&&found!=program&&File.Exists(found)?found:null;
 /// <summary>
 /// Commas become dots so SRT stamps parse like VTT ones; "01:02:03,500" gives 3600+120+3.5 =
 /// 3723.5, "02:03.5" gives 123.5.
 /// </summary>
 static double Seconds(string stamp){var parts=stamp.Replace(',','.').Split(':');var value=double.Parse(parts[^1],CultureInfo.InvariantCulture);if(parts.Length>=2)value+=int.Parse(parts[^2],CultureInfo.InvariantCulture)*60;if(parts.Length==3)value+=int.Parse(parts[0],CultureInfo.InvariantCulture)*3600;return Math.Round(value,3);}
 /// <summary>
 /// Tags are stripped before entities are decoded, and "&amp;amp;" is decoded last, so
 /// "&amp;amp;lt;" ends as "&amp;lt;" rather than "&lt;".
 /// </summary>
 static string CleanCue(string text)=>Tag().Replace(text,string.Empty).Replace("&lt;","<").Replace("&gt;",">").Replace("&nbsp;"," ").Replace("&amp;","&").Trim();
 public static List<Dictionary<string,object?>> ParseTranscript(string text,string extension)
 {
  // Normalizing the BOM and line endings lets BlankLines and the split below work on "\n" alone.
  text=text.TrimStart('\uFEFF').Replace("\r\n","\n").Replace('\r','\n');
  // Plain text becomes a single cue with null times, or no cues when blank.
  if(extension==".txt"){var body=text.Trim();return body.Length>0?[new Dictionary<string,object?>{["start"]=null,["end"]=null,["text"]=body}]:[];}
  var cues=new List<Dictionary<string,object?>>();
  foreach(var block in BlankLines().Split(text))
  {
   var lines=block.Split('\n').Where(l=>l.Trim().Length>0).ToList();
   // Lines before the first timing line (cue numbers, identifiers) are skipped; every line after
   // it is cue text, joined with spaces. A block with no timing line, such as a "WEBVTT" header,
   // adds nothing.
   for(var i=0;i<lines.Count;i++)
   {
    var match=Time().Match(lines[i]);
    if(!match.Success)continue;
    var cue=string.Join(' ',lines.Skip(i+1).Select(CleanCue).Where(t=>t.Length>0));
    if(cue.Length>0)cues.Add(new Dictionary<string,object?>{["start"]=Seconds(match.Groups[1].Value),["end"]=Seconds(match.Groups[2].Value),["text"]=cue});
    break;
   }
  }
  return cues;
 }
 /// <summary>
 /// Tries .srt, then .vtt, then .txt next to the file, skipping a candidate with the input's own
 /// extension so a transcript is never its own sidecar.
 /// </summary>
 public static string? Sidecar(string path)=>TranscriptExtensions.Select(e=>Path.Combine(Path.GetDirectoryName(path)!,Path.GetFileNameWithoutExtension(path))+e).FirstOrDefault(candidate=>File.Exists(candidate)&&!string.Equals(Path.GetExtension(path),Path.GetExtension(candidate),StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// "30000/1001" gives 29.97; a zero denominator, a non-positive result or a value without "/"
 /// gives null.
 /// </summary>
 public static double? Fps(string? rate){if(rate==null||!rate.Contains('/'))return null;var parts=rate.Split('/',2);if(!long.TryParse(parts[0],NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var n)||!long.TryParse(parts[1],NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var d)||d==0)return null;double value=(double)n/d;return value>0?Math.Round(value,3):null;}
 /// <summary>
 /// Numeric strings are accepted as well as JSON numbers, since probe output may quote values such
 /// as duration.
 /// </summary>
 internal static double? Number(JsonElement owner,string key){if(owner.ValueKind!=JsonValueKind.Object||!owner.TryGetProperty(key,out var item))return null;if(item.ValueKind==JsonValueKind.Number)return item.GetDouble();return item.ValueKind==JsonValueKind.String&&double.TryParse(item.GetString(),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)?value:null;}
 internal static string? Text(JsonElement owner,string key)=>owner.ValueKind==JsonValueKind.Object&&owner.TryGetProperty(key,out var item)&&item.ValueKind==JsonValueKind.String?item.GetString():null;
 public static (double? Duration,string? Format,long? Size,List<Dictionary<string,object?>> Streams) SummarizeProbe(JsonElement document)
 {
  // A missing "format" leaves an Undefined element, which Number and Text treat as absent, so duration,
  // format and size become null.
  var format=document.TryGetProperty("format",out var value)?value:default;
  var duration=Number(format,"duration");
  var streams=new List<Dictionary<string,object?>>();
  if(document.TryGetProperty("streams",out var streamsValue)&&streamsValue.ValueKind==JsonValueKind.Array)
   foreach(var stream in streamsValue.EnumerateArray())
   {
    var type=Text(stream,"codec_type");
    if(type!="video"&&type!="audio"&&type!="subtitle")continue;
    var item=new Dictionary<string,object?>{["type"]=type,["codec"]=Text(stream,"codec_name")};
    // The average rate wins; the nominal rate is used when the average cannot be parsed or is not
    // positive, for example "0/0".
    if(type=="video"){item["width"]=(int?)Number(stream,"width");item["height"]=(int?)Number(stream,"height");item["fps"]=Fps(Text(stream,"avg_frame_rate"))??Fps(Text(stream,"r_frame_rate"));}
    else if(type=="audio"){item["sampleRate"]=(int?)Number(stream,"sample_rate");item["channels"]=(int?)Number(stream,"channels");}
    if(stream.TryGetProperty("tags",out var tags)){var language=Text(tags,"language");if(!string.IsNullOrEmpty(language))item["language"]=language;}
    streams.Add(item);
   }
  // The casts to long here, and to int above, truncate any fraction.
  return (duration is {} d?Math.Round(d,3):null,Text(format,"format_name"),Number(format,"size") is {} size?(long)size:null,streams);
 }
 public static byte[] Multipart(IReadOnlyList<(string Name,string Value)> fields,string fileField,string filename,string contentType,byte[] data,string boundary)
 {
  using var output=new MemoryStream();void Write(string text){var bytes=Encoding.UTF8.GetBytes(text);output.Write(bytes,0,bytes.Length);}
  foreach(var field in fields)Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{field.Name}\"\r\n\r\n{field.Value}\r\n");
  // Quotes, CR and LF in the filename would break the part header, so each becomes "_".
  var safe=filename.Replace('"','_').Replace('\r','_').Replace('\n','_');
  Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{fileField}\"; filename=\"{safe}\"\r\nContent-Type: {contentType}\r\n\r\n");
  // The file bytes are written raw, then the closing "--boundary--" delimiter ends the body.
  output.Write(data,0,data.Length);Write("\r\n--"+boundary+"--\r\n");return output.ToArray();
 }
 /// <summary>
 /// Hours are optional and the fraction takes "." or ","; the pattern is not end-anchored, so VTT
 /// cue settings after the end time are ignored.
 /// </summary>
 [GeneratedRegex(@"^\s*((?:[0-9]+:)?[0-9]{1,2}:[0-9]{2}[.,][0-9]{1,3})\s*-->\s*((?:[0-9]+:)?[0-9]{1,2}:[0-9]{2}[.,][0-9]{1,3})")]
 private static partial Regex Time();
 [GeneratedRegex("<[^>]*>")] private static partial Regex Tag();
 /// <summary>
 /// A line holding only whitespace also counts as blank.
 /// </summary>
 [GeneratedRegex(@"\n\s*\n")] private static partial Regex BlankLines();
}
