/*
 * Pairs an AI provider kind with a model name as one immutable value.
 */
namespace TorleVan.Core.Models;

public sealed record AiAccount(AiProviderKind Provider, string Model);
