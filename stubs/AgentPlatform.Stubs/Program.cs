// Entry point of the project's stand-ins: small loopback servers that take the place of outside
// services so the platform's clients can be tried end to end. None of them is the real thing; the
// model-server stand-in does no inference (its replies are values generated from each request's
// JSON schema) and the transcription-server stand-in does no speech recognition (its transcripts
// only describe the upload), the search-server stand-in searches a local folder of documents,
// not the web, and the opa-server stand-in runs no Rego (it evaluates a JSON file of glob rules).
// The first argument picks the stand-in; the rest are its own options.
// The container-cli stand-in runs commands as local processes, not in containers.
// The node-hub stand-in pairs no computers: its runs only report what they were asked.
using AgentPlatform.Stubs;

return args switch
{
    ["model-server", .. var rest] => await ModelServer.RunAsync(rest),
    ["transcription-server", .. var rest] => await TranscriptionServer.RunAsync(rest),
    ["search-server", .. var rest] => await SearchServer.RunAsync(rest),
    ["opa-server", .. var rest] => await OpaServer.RunAsync(rest),
    ["container-cli", .. var rest] => await ContainerCli.RunAsync(rest),
    ["node-hub", .. var rest] => await NodeHub.RunAsync(rest),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("""
        usage: AgentPlatform.Stubs <stand-in> [options]

        stand-ins:
          model-server [--urls URL[;URL...]] [--prefer VALUE]... [--set PROPERTY=JSON]...
              Stand-in for a language-model server (Ollama /api/chat, OpenAI-compatible
              /chat/completions, Anthropic /messages). Does no inference: each reply is a value
              generated from the JSON schema sent in the request.
              --urls    loopback address(es) to listen on (default http://127.0.0.1:11500)
              --prefer  pick VALUE whenever an enum offers it (repeatable; first match wins)
              --set     give every object property PROPERTY this JSON value (repeatable)
          transcription-server [--urls URL[;URL...]]
              Stand-in for an OpenAI-compatible speech-to-text server (POST .../audio/transcriptions,
              multipart). Does no speech recognition: the transcript only names the file received
              and its size.
              --urls    loopback address(es) to listen on (default http://127.0.0.1:11501)
          search-server --docs DIR [--urls URL[;URL...]] [--key KEY]
              Stand-in for the web search providers (Brave GET .../res/v1/web/search, Tavily and
              Exa POST .../search). Does not search the web: it ranks the .md, .markdown and .txt
              files under DIR by the query terms they contain and returns snippets around the
              matches; result URLs point at the stand-in's own /docs/<path>.
              --docs    folder of documents to search (required)
              --urls    loopback address(es) to listen on (default http://127.0.0.1:11502)
              --key     the only API key accepted (default: any non-empty key)
          opa-server --rules FILE [--urls URL[;URL...]] [--path POLICY]
              Stand-in for an Open Policy Agent server (POST /v1/data/POLICY). Runs no Rego: it
              evaluates the glob rules in FILE ({id, effect, role, action, resource, maxTier}, in
              order; deny wins; default deny) and answers {"result":{decision, reasons, policyId}}.
              --rules   JSON array of rules, or an object with a "policies" array (an agents file)
              --urls    loopback address(es) to listen on (default http://127.0.0.1:8181)
              --path    the policy path answered (default agentplatform/authz)
          container-cli run [flags] IMAGE COMMAND [ARG...] | info | version | rm | kill
              Stand-in for the docker / podman command line (put it on PATH as `docker`). Not a
              container: `run` starts COMMAND as a local process with a clean environment, stdin
              only with --interactive, and --network none through `unshare --net` where that works;
              the other isolation flags are accepted and not enforced.
          node-hub --token TOKEN (--node NAME[:PROMPT] | --nodes FILE)... [--urls URL[;URL...]] [--run-seconds N]
              Stand-in for the desktop app's node hub (GET /nodes, POST /nodes/{node}/runs,
              GET /runs/{id}?wait=, POST /runs/{id}/cancel; Bearer TOKEN). Pairs no computers: runs
              complete after N seconds (default 2) with a reply that only repeats the goal.
              --nodes   JSON array of {name, prompt, online, agents, os}
              --urls    loopback address(es) to listen on (default http://127.0.0.1:11503)
        """);
    return 2;
}
