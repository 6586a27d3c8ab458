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
        for (var attempt = 0; attempt < 100 && !output.Contains("Ollama:"); attempt++)
            output += host.Run("wait 0.1");

        Assert.Contains("[chat] Ollama: You asked: \"What drops in this raid?\". System prompt: 9 characters. num_predict: 256.", output);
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
