using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorleVan.Core.Models;

/// <summary>ask the UI to show a file using the OS's own preview control instead of rendering anything itself</summary>
public sealed record NativePreview(
  string FilePath,
  string HandlerId,
  Func<CancellationToken, Task<PreviewContent>> LoadFallbackAsync) : PreviewContent;
