// Entry point of the project's stand-ins: small loopback servers that take the place of outside
// services so the platform's clients can be tried end to end. None of them is the real thing; the
// model-server stand-in does no inference (its replies are values generated from each request's
// JSON schema) and the transcription-server stand-in does no speech recognition (its transcripts
// only describe the upload), and the search-server stand-in searches a local folder of documents,
// not the web. The first argument picks the stand-in; the rest are its own options.
using AgentPlatform.Stubs;

return args switch
{
    ["model-server", .. var rest] => await ModelServer.RunAsync(rest),
    ["transcription-server", .. var rest] => await TranscriptionServer.RunAsync(rest),
    ["search-server", .. var rest] => await SearchServer.RunAsync(rest),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("""
        usage: AgentPlatform.Stubs <stand-in> [options]

        stand-ins:
          model-server [--urls URL[;URL...]] [--prefer VALUE]...
              Stand-in for a language-model server (Ollama /api/chat, OpenAI-compatible
              /chat/completions, Anthropic /messages). Does no inference: each reply is a value
              generated from the JSON schema sent in the request.
              --urls    loopback address(es) to listen on (default http://127.0.0.1:11500)
              --prefer  pick VALUE whenever an enum offers it (repeatable; first match wins)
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
        """);
    return 2;
}
