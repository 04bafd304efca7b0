// Entry point of the project's stand-ins: small loopback servers that take the place of outside
// services so the platform's clients can be tried end to end. None of them is the real thing; the
// model-server stand-in does no inference (its replies are values generated from each request's
// JSON schema) and the transcription-server stand-in does no speech recognition (its transcripts
// only describe the upload). The first argument picks the stand-in; the rest are its own options.
using AgentPlatform.Stubs;

return args switch
{
    ["model-server", .. var rest] => await ModelServer.RunAsync(rest),
    ["transcription-server", .. var rest] => await TranscriptionServer.RunAsync(rest),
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
        """);
    return 2;
}
