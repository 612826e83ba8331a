/*
 * Drives the assistant's prompt builders through SecretRedactor and AIService against a local
 * process serving the Ollama provider, and checks when AIConfig counts as configured. The
 * constructor starts that process and points the shared settings at its URL with no chosen models.
 * Dispose restores the default provider and URL, clears the models and kills the process, so each
 * test begins from the same shared settings.
 */
using Obbenex.Models;
using Obbenex.Services;
using Xunit;

namespace Obbenex.Tests;

/// <summary>The assistant's jobs against the Ollama stand-in (stubs/ollama).</summary>
public sealed class AssistantTests : TestBase, IDisposable
{
    /// <summary>
    /// Kept so Dispose can kill the process this instance started.
    /// </summary>
    private readonly System.Diagnostics.Process _ollama;

    public AssistantTests()
    {
        (_ollama, var url) = TestSetup.StartStandIn("ollama");
        AppSettings.Shared.AiProvider = AIProviderInfo.Key(AIProvider.Ollama);
        AppSettings.Shared.AiOllamaUrl = url;
        // With no model chosen, the answers checked below name llama3.1.
        AppSettings.Shared.AiModels.Clear();
    }

    public void Dispose()
    {
        AppSettings.Shared.AiProvider = AIProviderInfo.Key(AIProvider.Anthropic);
        AppSettings.Shared.AiOllamaUrl = "http://localhost:11434";
        AppSettings.Shared.AiModels.Clear();
        _ollama.Kill();
        _ollama.Dispose();
    }

    /// <summary>What AssistantWindow sends for a request, and the answer.</summary>
    private static async Task<(string Answer, int Redacted)> AskAsync(AIRequest request)
    {
        // Only the redacted text is sent; the replacement count is returned beside the answer for
        // the assertions.
        var (redacted, count) = SecretRedactor.Redact(request.RawContent);
        return (await AIService.CompleteAsync(request.System, redacted), count);
    }

    [Fact]
    public async Task EachPromptIsAnsweredWithoutItsSecrets()
    {
        var ev = new EventViewModel { Type = "Warning", Reason = "BackOff", Message = "Back-off restarting failed container",
                                      ObjectKind = "Pod", ObjectName = "worker-5c8b7d4f9-mn4kt", Namespace = "payments", Count = 42 };
        var requests = new[]
        {
            AIPrompts.PodDiagnosis("worker-5c8b7d4f9-mn4kt", "token: abc123secret\nERROR password=hunter2 rejected"),
            AIPrompts.EventExplain(ev),
            AIPrompts.RightSizing("deployment/web", "WORKLOAD: deployment/web in namespace shop"),
            AIPrompts.ErrorTranslate("Authorization: Bearer abc123secret was refused"),
            AIPrompts.LogExplain("db password: hunter2\nERROR connection refused"),
        };
        foreach (var request in requests)
        {
            var (answer, _) = await AskAsync(request);
            // Every answer must open with the model line, hold a bash block starting with kubectl,
            // and contain neither secret.
            Assert.StartsWith("**llama3.1** read", answer);
            Assert.Contains("```bash\nkubectl ", answer);
            Assert.DoesNotContain("abc123secret", answer);
            Assert.DoesNotContain("hunter2", answer);
        }
        // The first request's raw text has "token: abc123secret" and "password=hunter2", so the
        // redactor reports 2 replacements and the answer quotes the token line masked.
        var (diagnosis, redactedCount) = await AskAsync(requests[0]);
        Assert.Equal(2, redactedCount);
        Assert.Contains("> token: [REDACTED]", diagnosis);
        // The event's namespace payments and the sizing text "deployment/web in namespace shop"
        // each reach the suggested describe command.
        Assert.Contains("kubectl describe pod worker-5c8b7d4f9-mn4kt -n payments", (await AskAsync(requests[1])).Answer);
        Assert.Contains("kubectl describe deployment web -n shop", (await AskAsync(requests[2])).Answer);
    }

    [Fact]
    public async Task AProviderErrorIsTheExceptionMessage()
    {
        // A model the server lacks makes its error text the exception message, unchanged.
        AIConfig.SetModel(AIProvider.Ollama, "llama9");
        var ex = await Assert.ThrowsAsync<Exception>(() => AIService.CompleteAsync("system", "user"));
        Assert.Equal("model \"llama9\" not found, try pulling it first", ex.Message);
    }

    [Fact]
    public void IsConfiguredNeedsAKeyOrAnOllamaUrl()
    {
        // Ollama needs only a URL, set in the constructor; a blank " " counts as missing.
        Assert.True(AIConfig.IsConfigured);
        AppSettings.Shared.AiOllamaUrl = " ";
        Assert.False(AIConfig.IsConfigured);

        // For OpenAI a key is required: removing the "openai" key leaves it unconfigured, and
        // SetApiKey makes it configured again.
        AppSettings.Shared.AiProvider = AIProviderInfo.Key(AIProvider.OpenAI);
        AppSettings.Shared.AiApiKeys.Remove("openai");
        Assert.False(AIConfig.IsConfigured);
        AIConfig.SetApiKey(AIProvider.OpenAI, "sk-test");
        Assert.True(AIConfig.IsConfigured);
        // Cleared so later tests start with no keys.
        AppSettings.Shared.AiApiKeys.Clear();
    }
}
