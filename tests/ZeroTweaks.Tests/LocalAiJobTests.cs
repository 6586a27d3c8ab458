using HostStandIn;
using Xunit;

namespace ZeroTweaks.Tests;

public class LocalAiJobTests
{
    [Fact]
    public void GptPromptIsAnsweredByTheOllamaStandIn()
    {
        using var ollama = new OllamaStandIn();
        using var host = new HostRun();
        host.Run("/zt ai", "frame", "input ##SystemPrompt Be brief.", "click Save Settings", "frame");

        var output = host.Run("/gpt What drops in this raid?");
        // The reply arrives asynchronously, so this waits up to 100 steps of 0.1 s.
        for (var attempt = 0; attempt < 100 && !output.Contains("Ollama:"); attempt++)
            output += host.Run("wait 0.1");

        Assert.Contains("[chat] Ollama: You asked: \"What drops in this raid?\". System prompt: 9 characters. num_predict: 256.", output);

        // 150 pieces of 10 characters make 1500, so the echoed text must span more than one chunk
        // of at most 1000.
        var run = string.Concat(Enumerable.Range(0, 150).Select(index => $"{index % 10}abcdefghi"));
        output = host.Run("/gpt link " + run);
        for (var attempt = 0; attempt < 100 && !output.Contains("num_predict"); attempt++)
            output += host.Run("wait 0.1");

        var chunks = output.Split('\n').Where(line => line.StartsWith("[chat] Ollama: ")).Select(line => line["[chat] Ollama: ".Length..]).ToList();
        Assert.Contains(run, string.Concat(chunks));
        Assert.All(chunks, chunk => Assert.InRange(chunk.Length, 1, 1000));
    }

    [Fact]
    public void GptWithoutServerReportsItCouldNotReachOllama()
    {
        using var host = new HostRun();
        var output = host.Run("/gpt hello");
        for (var attempt = 0; attempt < 100 && !output.Contains("Ollama>>"); attempt++)
            output += host.Run("wait 0.1");

        Assert.Contains("[chat error] Ollama>> Could not reach Ollama", output);
        Assert.Contains("[chat] ChatGPT>> Please enter a prompt after the /gpt command.", host.Run("/gpt"));
    }
}
