using System;
using System.Collections.Generic;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>One backend's dump protocol.</summary>
/// <param name="Command">Dump argv.</param>
/// <param name="Env">Baseline environment layered onto every dump (e.g. password-file variables).</param>
/// <param name="Extension">Output file extension, without the leading dot.</param>
/// <param name="Timeout">Per-dump time bound.</param>
public sealed record DatabaseBackup(
    IReadOnlyList<string> Command,
    IReadOnlyDictionary<string, string> Env,
    string Extension,
    TimeSpan Timeout);
