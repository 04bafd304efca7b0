using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// File-backed libraries of reusable prompt skills and agent collectives for the local Verse: one
/// JSON document each (skills.json, collectives.json), rewritten by atomic replacement on every
/// change. A document that won't parse is surfaced on Problem, and what's on disk is never
/// rewritten from a half-understood document.
///
/// Several processes may serve the same files, so every change locks the store's own lock file
/// with FileShare.None for the whole read-modify-write (contenders wait LockWait). The in-memory
/// state is only a cache invalidated by stamp, and every method takes the gate first because
/// requests can run on any thread.
///
/// A skill is a named set of instructions an agent applies when the user asks by name (/name);
/// a collective is a named team of agents, and a collective can contain other collectives.
public sealed partial class DesktopLibrary
{
    public const int MaxSkills = 100;
    public const int MaxCollectives = 50;
    public const int MaxMembers = 8;
    public const int MaxDepth = 3;
    public const int MaxDescriptionChars = 200;
    public const int MaxInstructionsChars = 4_000;
    public const int MaxCoordinationChars = 1_000;
    public const int MaxNodes = 16;
    public const int MaxLevels = 5;
    public const int MaxNodeSkills = 5;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// What is on disk, seen by stamping the file (written instant, length); a rewrite always
    /// changes one of the two, so a stamp comparison is a content comparison.
    /// </summary>
    private readonly record struct FileStamp(bool Exists, DateTime WrittenUtc, long Length)
    {
        public static FileStamp Of(string? file)
        {
            if (file is null)
            {
                return default;
            }
            var info = new FileInfo(file);
            // A missing file stamps the same as default, so a deleted store compares as changed
            // only if it existed when last read.
            return info.Exists ? new(true, info.LastWriteTimeUtc, info.Length) : default;
        }
    }

    private sealed record SkillsDocument(List<PromptSkill> Skills);
    private sealed record CollectivesDocument(List<AgentCollective> Collectives);

    private readonly string? _skillsFile;
    private readonly string? _collectivesFile;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, PromptSkill> _skills = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AgentCollective> _collectives = new(StringComparer.Ordinal);
    private string? _skillsUnreadable;
    private string? _collectivesUnreadable;
    private FileStamp _skillsStamp;
    private FileStamp _collectivesStamp;
    private const string Busy = "another Verse on this computer is changing the same file; try again in a moment";

    public DesktopLibrary(string? skillsFile, string? collectivesFile, TimeProvider time)
    {
        _skillsFile = skillsFile;
        _collectivesFile = collectivesFile;
        _time = time;
        ReloadSkills();
        ReloadCollectives();
    }

    public string? Problem
    {
        get
        {
            lock (_gate)
            {
                Refresh();
                // When both files are unreadable, only the skills problem is reported.
                return _skillsUnreadable ?? _collectivesUnreadable;
            }
        }
    }

    /// <summary>The skills, their cached contents refreshed first from disk when another process saved.</summary>
    public IReadOnlyList<PromptSkill> Skills
    {
        // The result is a sorted copy, so callers can enumerate it without holding the gate.
        get { lock (_gate) { Refresh(); return _skills.Values.OrderBy(s => s.Name, StringComparer.Ordinal).ToList(); } }
    }

    /// <summary>The collectives, their cached contents refreshed first from disk when another process saved.</summary>
    public IReadOnlyList<AgentCollective> Collectives
    {
        get { lock (_gate) { Refresh(); return _collectives.Values.OrderBy(c => c.Name, StringComparer.Ordinal).ToList(); } }
    }

    public PromptSkill? Skill(string name)
    {
        lock (_gate)
        {
            Refresh();
            return _skills.GetValueOrDefault(Normalize(name));
        }
    }

    public AgentCollective? Collective(string name)
    {
        lock (_gate)
        {
            Refresh();
            return _collectives.GetValueOrDefault(Normalize(name));
        }
    }

    /// <summary>Rereads a store whose file changed since we last did, so the cache never backs a change.</summary>
    private void Refresh()
    {
        if (_skillsFile is not null && FileStamp.Of(_skillsFile) != _skillsStamp)
        {
            ReloadSkills();
        }
        if (_collectivesFile is not null && FileStamp.Of(_collectivesFile) != _collectivesStamp)
        {
            ReloadCollectives();
        }
    }

    private void ReloadSkills()
    {
        // The stamp is taken before the read, so if another process rewrites the file mid-read,
        // the next Refresh sees a different stamp and reads it again instead of keeping a stale
        // copy.
        _skillsStamp = FileStamp.Of(_skillsFile);
        var fresh = new Dictionary<string, PromptSkill>(StringComparer.Ordinal);
        _skillsUnreadable = Load<SkillsDocument>(_skillsFile, doc =>
        {
            foreach (var skill in doc.Skills ?? [])
            {
                if (ValidName(skill.Name))
                {
                    // Entries with an invalid name are dropped without an error. If two entries
                    // share a name, the later one wins.
                    fresh[skill.Name] = skill;
                }
            }
        });
        // When the file won't parse, the previous cache is kept as it was, and Problem reports the
        // error until the file reads cleanly again.
        if (_skillsUnreadable is null)
        {
            _skills.Clear();
            foreach (var (name, skill) in fresh)
            {
                _skills[name] = skill;
            }
        }
    }

    private void ReloadCollectives()
    {
        _collectivesStamp = FileStamp.Of(_collectivesFile);
        var fresh = new Dictionary<string, AgentCollective>(StringComparer.Ordinal);
        _collectivesUnreadable = Load<CollectivesDocument>(_collectivesFile, doc =>
        {
            foreach (var collective in doc.Collectives ?? [])
            {
                if (ValidName(collective.Name))
                {
                    // A document may omit the members; normalize them to an empty list here so
                    // everything downstream of the cache can enumerate them.
                    fresh[collective.Name] = collective with { Members = collective.Members ?? [] };
                }
            }
        });
        if (_collectivesUnreadable is null)
        {
            _collectives.Clear();
            foreach (var (name, collective) in fresh)
            {
                _collectives[name] = collective;
            }
        }
    }

    /// <summary>
    /// Takes the inter-process writer lock for one store and guards the read-modify-write done
    /// under it. The lock is its own file next to the store, so the atomic replacement of the
    /// store itself is never blocked by it. True with no stream when no file is configured.
    /// Times out (false) after LockWait, a refused write being retryable.
    /// </summary>
    private static bool TryLock(string? file, out FileStream? held)
    {
        held = null;
        if (file is null)
        {
            return true;
        }
        // The directory is created so the lock file can be opened before any store has been
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var watch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // The lock is taken on a separate ".lock" file opened with FileShare.None, so the
                // store itself can still be replaced by File.Move while the lock is held.
                // Disposing the stream releases the lock.
                held = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException) when (watch.Elapsed < LockWait)
            {
                Thread.Sleep(15);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public static bool ValidName(string? name) => name is not null && NamePattern().IsMatch(name);

    /// <summary>
    /// Surrounding whitespace and any leading '/' or '@' are removed, then the name is lowercased,
    /// so " /Research-Team " becomes "research-team".
    /// </summary>
    public static string Normalize(string? name) => (name ?? string.Empty).Trim().TrimStart('/', '@').ToLowerInvariant();

    public Result<PromptSkill> SaveSkill(string name, SkillInput input)
    {
        name = Normalize(name);
        if (!ValidName(name))
        {
            return Result<PromptSkill>.Failure("library.invalid_name", NameRule("skill"));
        }
        // CRLF is turned into LF before the length check, so line endings do not change how many
        // characters count toward MaxInstructionsChars.
        var instructions = (input.Instructions ?? string.Empty).Trim().Replace("\r\n", "\n");
        var description = OneLine(input.Description);
        if (instructions.Length == 0)
        {
            return Result<PromptSkill>.Failure("library.invalid_skill", "a skill needs instructions");
        }
        if (instructions.Length > MaxInstructionsChars || description.Length > MaxDescriptionChars)
        {
            return Result<PromptSkill>.Failure("library.too_long", $"instructions can be up to {MaxInstructionsChars} characters and the description up to {MaxDescriptionChars}");
        }
        lock (_gate)
        {
            if (!TryLock(_skillsFile, out var held))
            {
                return Result<PromptSkill>.Failure("library.busy", Busy);
            }
            using (held)
            {
                // This reread happens under the file lock, so the change is applied to what is on
                // disk now and not to a cache another process has since outdated.
                Refresh();
                if (_skillsUnreadable is not null)
                {
                    // A half-understood document is shown, not rewritten: saving over it would
                    // silently delete the skills this version can't read.
                    return Result<PromptSkill>.Failure("library.unreadable", _skillsUnreadable);
                }
                // Replacing an existing skill does not count against MaxSkills; only a new name
                // can hit the limit.
                if (!_skills.ContainsKey(name) && _skills.Count >= MaxSkills)
                {
                    return Result<PromptSkill>.Failure("library.full", $"there can be up to {MaxSkills} skills");
                }
                var skill = new PromptSkill(name, description, instructions, _time.GetUtcNow());
                var next = new Dictionary<string, PromptSkill>(_skills, StringComparer.Ordinal) { [name] = skill };
                // The document is written sorted by name, so saving the same set twice produces
                // the same file. The cache takes the skill only once the write succeeded.
                _skillsStamp = Write(_skillsFile, new SkillsDocument([.. next.Values.OrderBy(s => s.Name, StringComparer.Ordinal)]));
                _skills[name] = skill;
                return Result<PromptSkill>.Success(skill);
            }
        }
    }

    /// False when the skill isn't there, the file is unreadable or another process holds the lock.
    public bool DeleteSkill(string name)
    {
        lock (_gate)
        {
            if (!TryLock(_skillsFile, out var held))
            {
                return false;
            }
            using (held)
            {
                Refresh();
                // The unreadable check comes first so the cache is not changed when it cannot be
                // written back.
                if (_skillsUnreadable is not null || !_skills.ContainsKey(Normalize(name)))
                {
                    return false;
                }
                _skillsStamp = Write(_skillsFile, new SkillsDocument([.. _skills.Values.Where(s => s.Name != Normalize(name)).OrderBy(s => s.Name, StringComparer.Ordinal)]));
                _skills.Remove(Normalize(name));
                return true;
            }
        }
    }

    /// <summary>
    /// A collective saved with members lists agents and other collectives (but not itself). A
    /// collective saved with a board has its members read off the board (exactly the modules on
    /// it), every board rule checked, and its modules' skills known.
    /// </summary>
    public Result<AgentCollective> SaveCollective(string name, CollectiveInput input, Func<string, bool> isAgentRole,
        Func<string, bool>? isNode = null)
    {
        // Without an isNode callback every node is unknown, so boards and member lists that
        // include nodes are refused.
        isNode ??= _ => false;
        name = Normalize(name);
        if (!ValidName(name))
        {
            return Result<AgentCollective>.Failure("library.invalid_name", NameRule("collective"));
        }
        // A collective cannot share a name with an agent, so a name always refers to one or the
        // other.
        if (isAgentRole(name))
        {
            return Result<AgentCollective>.Failure("library.name_taken", $"an agent is already called {name}");
        }
        var description = OneLine(input.Description);
        var coordination = (input.Coordination ?? string.Empty).Trim().Replace("\r\n", "\n");
        if (description.Length == 0)
        {
            return Result<AgentCollective>.Failure("library.invalid_collective", "say what the collective is for");
        }
        if (description.Length > MaxDescriptionChars || coordination.Length > MaxCoordinationChars)
        {
            return Result<AgentCollective>.Failure("library.too_long", $"the description can be up to {MaxDescriptionChars} characters and how it works together up to {MaxCoordinationChars}");
        }
        CollectiveGraph? checkedGraph = null;
        if (input.Graph is not null)
        {
            Result<CollectiveGraph> graph;
            // The board is checked under the gate only. The file lock is taken later, and
            // collective members are checked again under it before saving.
            lock (_gate)
            {
                Refresh();
                graph = CheckGraph(name, input.Graph, isAgentRole, isNode);
            }
            if (!graph.IsSuccess)
            {
                return Result<AgentCollective>.Failure(graph.Error!);
            }
            checkedGraph = graph.Value!;
        }
        var members = new List<CollectiveMember>();
        // With a board, the members are exactly its modules. Otherwise they come from
        // input.Members, where a "node" member is refused below.
        var raw = checkedGraph is not null
            ? checkedGraph.Nodes.Select(n => new CollectiveMember(n.Kind, n.Name)).ToArray()
            : input.Members ?? [];
        foreach (var entry in raw)
        {
            var kind = (entry.Kind ?? string.Empty).Trim().ToLowerInvariant();
            var member = Normalize(entry.Name);
            if (!(kind is "agent" or "collective" or "node"))
            {
                return Result<AgentCollective>.Failure("library.invalid_member", $"a member is an agent, a collective or a node, not '{entry.Kind}'");
            }
            if (kind == "node" && checkedGraph is null)
            {
                return Result<AgentCollective>.Failure("library.invalid_member", "a node goes on the collective's board, with the agents that run on it wired below it");
            }
            // Members are de-duplicated by name alone, so the first kind given for a name is kept.
            if (members.All(m => m.Name != member))
            {
                members.Add(new(kind, member));
            }
        }
        // The limit is MaxMembers (8) for a plain list and MaxNodes (16) for a board.
        if (members.Count == 0 || members.Count > (checkedGraph is null ? MaxMembers : MaxNodes))
        {
            return Result<AgentCollective>.Failure("library.invalid_members", checkedGraph is null
                ? $"a collective has one to {MaxMembers} members"
                : $"a collective's board has one to {MaxNodes} modules");
        }
        lock (_gate)
        {
            if (!TryLock(_collectivesFile, out var held))
            {
                return Result<AgentCollective>.Failure("library.busy", Busy);
            }
            using (held)
            {
                Refresh();
                if (_collectivesUnreadable is not null)
                {
                    return Result<AgentCollective>.Failure("library.unreadable", _collectivesUnreadable);
                }
                if (!_collectives.ContainsKey(name) && _collectives.Count >= MaxCollectives)
                {
                    return Result<AgentCollective>.Failure("library.full", $"there can be up to {MaxCollectives} collectives");
                }
                foreach (var member in members)
                {
                    if (member.Kind == "agent" && !isAgentRole(member.Name))
                    {
                        return Result<AgentCollective>.Failure("library.unknown_member", $"there's no agent called {member.Name}");
                    }
                    if (member.Kind == "node" && !isNode(member.Name))
                    {
                        return Result<AgentCollective>.Failure("library.unknown_member", $"there's no node called {member.Name} paired with the app");
                    }
                    if (member.Kind == "collective")
                    {
                        if (member.Name == name)
                        {
                            return Result<AgentCollective>.Failure("library.cycle", "a collective can't be a member of itself");
                        }
                        if (!_collectives.ContainsKey(member.Name))
                        {
                            return Result<AgentCollective>.Failure("library.unknown_member", $"there's no collective called {member.Name}");
                        }
                    }
                }
                var collective = new AgentCollective(name, description, coordination, members, _time.GetUtcNow(), checkedGraph);
                // The candidate is put into a copy of the cache, so a failed cycle or depth check
                // leaves _collectives untouched.
                var next = new Dictionary<string, AgentCollective>(_collectives, StringComparer.Ordinal) { [name] = collective };
                // A cycle exists when the new collective can be reached again from its own
                // collective members, following the collective as it would be saved.
                if (Reaches(next, members.Where(m => m.Kind == "collective").Select(m => m.Name), name))
                {
                    return Result<AgentCollective>.Failure("library.cycle", $"{name} would end up inside itself");
                }
                // Depth is checked for every collective, not only this one, because nesting this
                // collective deeper can push a collective that contains it past MaxDepth.
                if (next.Keys.Max(n => Depth(next, n)) > MaxDepth)
                {
                    return Result<AgentCollective>.Failure("library.too_deep", $"collectives nest at most {MaxDepth} levels deep");
                }
                // The cache takes the collective only once the write succeeded.
                _collectivesStamp = Write(_collectivesFile, new CollectivesDocument([.. next.Values.OrderBy(c => c.Name, StringComparer.Ordinal)]));
                _collectives[name] = collective;
                return Result<AgentCollective>.Success(collective);
            }
        }
    }

    private Result<CollectiveGraph> CheckGraph(string collective, CollectiveGraph input, Func<string, bool> isAgentRole, Func<string, bool> isNode)
    {
        var nodes = new List<CollectiveNode>();
        foreach (var raw in input.Nodes ?? [])
        {
            var id = (raw.Id ?? string.Empty).Trim();
            // "verse" is reserved as the source of top-level wires, so no module may use it as an
            // id. Ids are compared case-sensitively and must be unique.
            if (!NodeIdPattern().IsMatch(id) || id == CollectiveGraph.Verse || nodes.Any(n => n.Id == id))
            {
                return Result<CollectiveGraph>.Failure("library.invalid_board", $"'{raw.Id}' isn't a usable module id");
            }
            var kind = (raw.Kind ?? string.Empty).Trim().ToLowerInvariant();
            var member = Normalize(raw.Name);
            if (kind == "agent" && !isAgentRole(member))
            {
                return Result<CollectiveGraph>.Failure("library.unknown_member", $"there's no agent called {member}");
            }
            if (kind == "collective" && (member == collective || !_collectives.ContainsKey(member)))
            {
                return Result<CollectiveGraph>.Failure(member == collective ? "library.cycle" : "library.unknown_member",
                    member == collective ? "a collective can't be a member of itself" : $"there's no collective called {member}");
            }
            if (kind == "node" && !isNode(member))
            {
                return Result<CollectiveGraph>.Failure("library.unknown_member", $"there's no node called {member} paired with the app");
            }
            if (!(kind is "agent" or "collective" or "node"))
            {
                return Result<CollectiveGraph>.Failure("library.invalid_member", $"a module is an agent, a collective or a node, not '{raw.Kind}'");
            }
            // Skill names are normalized before duplicates are removed, so "/Summarize" and
            // "summarize" count as one of the MaxNodeSkills.
            var skills = (raw.Skills ?? []).Select(Normalize).Where(s => s.Length > 0).Distinct().ToList();
            if (skills.Count > MaxNodeSkills)
            {
                return Result<CollectiveGraph>.Failure("library.too_many_skills", $"a module can have up to {MaxNodeSkills} skills");
            }
            var unknown = skills.FirstOrDefault(s => !_skills.ContainsKey(s));
            if (unknown is not null)
            {
                return Result<CollectiveGraph>.Failure("library.unknown_skill", $"there's no skill called /{unknown}");
            }
            nodes.Add(new(id, kind, member, Clamp(raw.X), Clamp(raw.Y), skills));
        }
        var edges = new List<CollectiveEdge>();
        foreach (var raw in input.Edges ?? [])
        {
            var from = (raw.From ?? string.Empty).Trim();
            var to = (raw.To ?? string.Empty).Trim();
            if (from != CollectiveGraph.Verse && nodes.All(n => n.Id != from)
                || nodes.All(n => n.Id != to)
                || from == to)
            {
                return Result<CollectiveGraph>.Failure("library.invalid_board", "a wire must run from Verse or a module to another module");
            }
            // Repeated wires are collapsed here so they are not counted as extra managers below.
            if (!edges.Contains(new(from, to)))
            {
                edges.Add(new(from, to));
            }
        }
        var checkedGraph = new CollectiveGraph(nodes, edges);
        // Every module has exactly one manager: exactly one incoming wire.
        foreach (var node in nodes)
        {
            var bosses = edges.Count(e => e.To == node.Id);
            if (bosses != 1)
            {
                return Result<CollectiveGraph>.Failure("library.invalid_board", bosses == 0
                    ? $"{node.Name} isn't wired to anyone: wire it from Verse or from the agent in charge of it"
                    : $"{node.Name} has {bosses} managers: each module answers to one");
            }
            // A collective runs its own team, so wires out of it are refused.
            if (node.Kind == "collective" && edges.Any(e => e.From == node.Id))
            {
                return Result<CollectiveGraph>.Failure("library.invalid_board", $"{node.Name} is a collective: it runs its own team, so it can't be in charge of other modules");
            }
        }
        // Connected to Verse and no deeper than allowed (a module's depth is its level).
        var levels = new Dictionary<string, int>(StringComparer.Ordinal);
        // This is a breadth-first walk from Verse at level 0. Each module has exactly one incoming
        // wire, checked above, so the first level recorded for a module is its only one.
        var queue = new Queue<(string Id, int Level)>([(CollectiveGraph.Verse, 0)]);
        while (queue.Count > 0)
        {
            var (id, level) = queue.Dequeue();
            foreach (var child in edges.Where(e => e.From == id).Select(e => e.To))
            {
                if (levels.TryAdd(child, level + 1))
                {
                    queue.Enqueue((child, level + 1));
                }
            }
        }
        // A module that is not reached from Verse can only sit on a loop of wires, since every
        // module has a manager.
        var unreached = nodes.FirstOrDefault(n => !levels.ContainsKey(n.Id));
        if (unreached is not null)
        {
            return Result<CollectiveGraph>.Failure("library.invalid_board", $"{unreached.Name} isn't connected to Verse (its wires form a loop)");
        }
        // The Count check keeps Max from running on an empty sequence when the board has no
        // modules.
        if (levels.Count > 0 && levels.Values.Max() > MaxLevels)
        {
            return Result<CollectiveGraph>.Failure("library.too_deep", $"a board goes at most {MaxLevels} levels below Verse");
        }
        // A computer runs agents, not other computers, and a node needs at least one agent below it.
        foreach (var node in nodes)
        {
            var above = NodeAbove(checkedGraph, node.Id);
            // Only agents may sit anywhere below a node, directly or through other modules, so
            // nodes and collectives under a node are refused.
            if (above is not null && node.Kind != "agent")
            {
                return Result<CollectiveGraph>.Failure("library.invalid_board", node.Kind == "node"
                    ? $"{node.Name} is inside {above.Name}: a node can't sit inside another node"
                    : $"only agents run on a node: {node.Name} is below {above.Name}");
            }
            if (node.Kind == "node" && checkedGraph.ChildrenOf(node.Id).Count == 0)
            {
                return Result<CollectiveGraph>.Failure("library.invalid_board", $"{node.Name} has no agents below it: wire the agents that should run on that computer");
            }
        }
        return Result<CollectiveGraph>.Success(checkedGraph);
    }

    /// <summary>The nearest node above a module, following its managers' wires up to Verse.</summary>
    public static CollectiveNode? NodeAbove(CollectiveGraph graph, string id)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The walk follows the single manager wire upward until it reaches Verse or a module with
        // no manager. This method is public and may be given an unchecked graph, so the seen set
        // stops it on a loop of wires.
        for (var up = graph.Edges.FirstOrDefault(e => e.To == id)?.From; up is not null && up != CollectiveGraph.Verse; up = graph.Edges.FirstOrDefault(e => e.To == up)?.From)
        {
            if (!seen.Add(up))
            {
                break;
            }
            var node = graph.Nodes.FirstOrDefault(n => n.Id == up);
            if (node?.Kind == "node")
            {
                return node;
            }
        }
        return null;
    }

    /// <summary>
    /// Non-finite coordinates become 0. Others are rounded to one decimal and clamped, so 3.14159
    /// becomes 3.1 and 123456.7 becomes 100000.
    /// </summary>
    private static double Clamp(double value) => double.IsFinite(value)
        ? Math.Clamp(Math.Round(value, 1), -100_000, 100_000)
        : 0;

    public Result<bool> DeleteCollective(string name)
    {
        name = Normalize(name);
        lock (_gate)
        {
            if (!TryLock(_collectivesFile, out var held))
            {
                return Result<bool>.Failure("library.busy", Busy);
            }
            using (held)
            {
                Refresh();
                if (_collectivesUnreadable is not null)
                {
                    return Result<bool>.Failure("library.unreadable", _collectivesUnreadable);
                }
                if (!_collectives.ContainsKey(name))
                {
                    return Result<bool>.Failure("library.not_found", $"there's no collective called {name}");
                }
                // A collective that another collective contains cannot be deleted, so member
                // references never point at a missing collective.
                var containers = _collectives.Values.Where(c => c.Members.Any(m => m.Kind == "collective" && m.Name == name)).Select(c => c.Name).ToList();
                if (containers.Count > 0)
                {
                    return Result<bool>.Failure("library.in_use", $"{name} is a member of {string.Join(", ", containers)}");
                }
                _collectivesStamp = Write(_collectivesFile, new CollectivesDocument([.. _collectives.Values.Where(c => c.Name != name).OrderBy(c => c.Name, StringComparer.Ordinal)]));
                _collectives.Remove(name);
                return Result<bool>.Success(true);
            }
        }
    }

    /// <summary>How many levels of collectives a collective spans, itself included; zero for an unknown name.</summary>
    public int Depth(string name)
    {
        lock (_gate)
        {
            Refresh();
            return Depth(_collectives, Normalize(name));
        }
    }

    private static int Depth(IReadOnlyDictionary<string, AgentCollective> all, string name, int guard = 0)
    {
        // The guard allows recursion up to MaxDepth + 2 (5) levels. Beyond that, int.MaxValue / 2
        // is returned, which is far above MaxDepth and still leaves room for the "1 +" below
        // without overflowing.
        if (guard > MaxDepth + 2 || !all.TryGetValue(name, out var collective))
        {
            // Only reachable when depth is asked about a cycle already on disk; the guard keeps
            // the answer bounded rather than trusting the document is acyclic.
            return guard > MaxDepth + 2 ? int.MaxValue / 2 : 0;
        }
        // For example, a collective that contains a collective which itself contains only agents
        // has depth 1 + (1 + 0) = 2.
        var deepest = collective.Members.Where(m => m.Kind == "collective").Select(m => Depth(all, m.Name, guard + 1)).DefaultIfEmpty(0).Max();
        return 1 + deepest;
    }

    /// <summary>Whether the target is reached from any of the roots, following collective members.</summary>
    private static bool Reaches(IReadOnlyDictionary<string, AgentCollective> all, IEnumerable<string> from, string target)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>(from);
        while (stack.Count > 0)
        {
            var name = stack.Pop();
            if (name == target)
            {
                return true;
            }
            // The target is compared before the seen check, and names already visited are skipped,
            // so the walk ends even if the document on disk already holds a cycle.
            if (!seen.Add(name) || !all.TryGetValue(name, out var collective))
            {
                continue;
            }
            foreach (var member in collective.Members.Where(m => m.Kind == "collective"))
            {
                stack.Push(member.Name);
            }
        }
        return false;
    }

    /// <summary>
    /// Every run of whitespace, newlines included, collapses to one space, so "a\n\n b" becomes "a
    /// b".
    /// </summary>
    private static string OneLine(string? text) => Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");

    private static string NameRule(string what) => $"a {what} name uses lowercase letters, digits and dashes (up to 40), like research-team";

    /// <summary>
    /// Reads a store if one is configured and hands the document to apply; returns what's wrong
    /// with the file (null when it read cleanly or nothing was there yet).
    /// </summary>
    private static string? Load<T>(string? file, Action<T> apply)
    {
        // A missing file is not a problem; the store starts empty and is created on the first
        // save.
        if (file is null || !File.Exists(file))
        {
            return null;
        }
        try
        {
            // A document of "null" deserializes to null and is treated as an empty store without
            // an error.
            var document = JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json);
            if (document is not null)
            {
                apply(document);
            }
            return null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return $"{Path.GetFileName(file)} can't be read ({ex.Message}); fix or remove it";
        }
    }

    private static FileStamp Write<T>(string? file, T document)
    {
        if (file is null)
        {
            return default;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // The process id plus a GUID keeps concurrent writers from sharing a temp file. Writing
        // the temp file next to the store keeps the move within one directory, so readers see
        // either the old document or the new one, never a partial one.
        var temp = $"{file}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(document, Json) + "\n");
        // The stamp is taken after the replace, so this process's own write does not look like a
        // foreign change on the next Refresh.
        File.Move(temp, file, overwrite: true);
        return FileStamp.Of(file);
    }

    /// <summary>
    /// A name is 1 to 40 characters: lowercase letters, digits and dashes, not starting with a
    /// dash.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,39}$")]
    private static partial Regex NamePattern();

    /// <summary>
    /// A module id is 1 to 40 characters: letters, digits, '_' and '-', starting with a letter or
    /// digit, and case is kept.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,39}$")]
    private static partial Regex NodeIdPattern();
}
