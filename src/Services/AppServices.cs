using System.Text.Json;
using Obbenex.Localization;

namespace Obbenex.Services;

// MARK: - AI provider

public enum AIProvider { Anthropic, OpenAI, Ollama }

// MARK: - Demo data

public enum DemoResource { Cpu, Memory }
