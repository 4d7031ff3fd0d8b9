using TorleVan.Core.Models;
using TorleVan.Infrastructure.Platform;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TorleVan.Infrastructure.Tags;

/// <summary>
/// The macOS tag service. Tags are the <c>com.apple.metadata:_kMDItemUserTags</c> extended
/// attribute, a binary property list of strings where a <c>\n</c> and a decimal color index may
/// follow a name.
/// </summary>
/// <remarks>
/// <para>
/// The first colored tag is also written to the legacy label bits of
/// <c>com.apple.FinderInfo</c>.
/// </para>
/// <para>
/// Finding tags asks Spotlight through <c>mdfind</c> and rechecks the tags of every hit.
/// </para>
/// </remarks>
public sealed class MacTagService(IReadOnlyList<string>? labelNames = null) : TagServiceBase
{
  /// <summary>Finder's multi-valued tag attribute.</summary>
  internal const string TagsAttribute = "com.apple.metadata:_kMDItemUserTags";

  /// <summary>Finder's 32-byte info block; its tag color is the four bits under the flags byte.</summary>
  private const string FinderInfoAttribute = "com.apple.FinderInfo";

  /// <summary>
  /// The Finder label for each color, <see langword="null"/> for the colorless tag.
  /// </summary>
  private readonly Lazy<IReadOnlyList<string>> _labelNames = new( () =>
  {
    // Labels passed to the constructor take precedence; away from macOS only the default names are
    // used.
    return labelNames ??
      (OperatingSystem.IsMacOS() ? FinderLabelNames() : ColorNames(Array.Empty<string>()));
  } );

  /// <inheritdoc />
  protected override IReadOnlyList<FileTag> Read(string path)
  {
    byte[]? stored = ExtendedAttributes.Read( path, TagsAttribute, true );
    if (stored == null || BinaryPropertyList.ReadStringArray( stored ) is not { } strings)
    {
      return new List<FileTag>();
    }

    return strings.Select( entry => Parse( entry, _labelNames.Value ) ).ToList();
  }

  /// <inheritdoc />
  public override FileTag ColorTag(TagColor color)
  {
    // A Finder label is used only when the color has an entry and it is not empty; otherwise the
    // default tag for the color is returned.
    if ((int) color < _labelNames.Value.Count &&
        _labelNames.Value[ (int) color ] is { Length: > 0 } name)
    {
      return new FileTag( name, color );
    }
    return FileTag.For( color );
  }

  /// <inheritdoc />
  protected override void Write(string path, IReadOnlyList<FileTag> tags)
  {
    // With no tags the attribute is removed instead of writing an empty list.
    if (tags.Count == 0)
    {
      ExtendedAttributes.Remove( path, TagsAttribute );
    }
    else
    {
      ExtendedAttributes.Write( path, TagsAttribute,
        BinaryPropertyList.WriteStringArray( tags.Select( Format ).ToList() ), true );
    }

    // The legacy label gets the first colored tag, or no color when none is colored, so removing
    // every colored tag also clears it.
    UpdateFinderLabel( path, tags.FirstOrDefault( tag => tag.Color != TagColor.None )?.Color
                               ?? TagColor.None );
  }

  /// <inheritdoc />
  public override async IAsyncEnumerable<string> FindAsync(TagColor color,
    [EnumeratorCancellation] CancellationToken cancellationToken = default)
  {
    // The color is searched under its Finder label and its default name; every hit is
    // checked again against its stored tags.
    string[] names = [ ColorTag(color).Name, FileTag.For(color).Name ];
    // Names that differ only in case would give the same clause, so they are collapsed first.
    IEnumerable<string> clauses = names
      .Distinct( StringComparer.OrdinalIgnoreCase )
      .Select( name => $"kMDItemUserTags == \"{name.Replace("\"", "")}\"c" );

    var startInfo = new ProcessStartInfo( "/usr/bin/mdfind" )
    {
      RedirectStandardOutput = true,
      UseShellExecute = false
    };
    startInfo.ArgumentList.Add( string.Join( " || ", clauses ) );

    HelperProcess process;
    try
    {
      process = HelperProcess.Start( startInfo );
    }
    catch (Exception exception) when (exception is Win32Exception or IOException)
    {
      // Without the indexing tool there is nothing to find.
      yield break;
    }

    using HelperProcess helper = process;
    string? currentPath;
    while ((currentPath = await helper.Process.StandardOutput
             .ReadLineAsync( cancellationToken )) is not null)
    {
      // Spotlight's index can be stale or match by name alone, so a hit is yielded only when its
      // current tags really carry the color.
      if (currentPath.Length > 0 &&
          GetTags( currentPath ).Any( tag => tag.Color == color ))
      {
        yield return currentPath;
      }
    }
  }

  /// <summary>Decodes one stored string. A name and a color number, or a bare name.</summary>
  internal static FileTag Parse(string stored, IReadOnlyList<string>? labelNames = null)
  {
    // The last newline is used, so a name that contains a newline keeps everything before the
    // final one.
    int newline = stored.LastIndexOf( '\n' );
    string name = newline < 0 ? stored : stored[ ..newline ];
    // A color number of zero or one outside the enum counts as no color, and the name is then
    // matched by label or default name.
    if (newline >= 0 && int.TryParse( stored[ (newline + 1).. ], out int colorIndex ) &&
        colorIndex != 0 && Enum.IsDefined( (TagColor) colorIndex ))
    {
      return new FileTag( name, (TagColor) colorIndex );
    }

    // Index 0 is the colorless entry and is never matched; a name equal to a color's label, in any
    // case, takes that color when no number was stored.
    for (int color = 1; color < (labelNames?.Count ?? 0); color++)
    {
      if (string.Equals( labelNames![ color ], name, StringComparison.OrdinalIgnoreCase ) &&
          Enum.IsDefined( (TagColor) color ))
      {
        return new FileTag( name, (TagColor) color );
      }
    }
    return FileTag.FromName( name );
  }

  /// <summary>
  /// Finder's color names indexed by color number: its preferences, falling back to the
  /// default names for the ones it never set.
  /// </summary>
  internal static IReadOnlyList<string> ColorNames(IReadOnlyList<string> favorites)
  {
    // Indexed by color number, so index 0 stays empty unless a colorless entry is placed there.
    var result = new string[ 8 ];
    foreach (TagColor color in FileTag.Colors)
    {
      // The first favorite whose name resolves to this color wins; an empty result means no
      // favorite matched yet.
      result[ (int) color ] = favorites.FirstOrDefault(
        name => FileTag.FromName( name ).Color == color ) ?? "";
    }

    // A list of eight that starts with an empty entry names the colors in order after it,
    // so a renamed color still gets its name from its position.
    if (favorites is { Count: 8 } && favorites[ 0 ] is { Length: 0 })
    {
      for (int position = 0; position < FileTag.Colors.Count; position++)
      {
        TagColor color = FileTag.Colors[ position ];
        // A position fills only a color still unnamed after the first pass, and only with a name
        // that does not itself resolve to a color, so a renamed color takes its name from its
        // place in the list.
        if (result[ (int) color ].Length == 0 &&
            FileTag.FromName( favorites[ position + 1 ] ).Color == TagColor.None)
        {
          result[ (int) color ] = favorites[ position + 1 ];
        }
      }
    }

    foreach (TagColor color in FileTag.Colors)
    {
      if (result[ (int) color ].Length == 0)
      {
        // Every color left unnamed gets its default name, so colored entries are never empty when
        // returned.
        result[ (int) color ] = FileTag.For( color ).Name;
      }
    }
    return result;
  }

  /// <summary>Asks NSUserDefaults for Finder's eight names, falling back to its own.</summary>
  [SupportedOSPlatform("macos")]
  private static IReadOnlyList<string> FinderLabelNames()
  {
    try
    {
      MacObjC.RequireFoundation();
      return MacObjC.InPool( () =>
      {
        nint defaults = MacObjC.Send( MacObjC.Send( MacObjC.Class( "NSUserDefaults" ), MacObjC.Selector( "alloc" ) ),
          MacObjC.Selector( "initWithSuiteName:" ), MacObjC.ToNSString( "com.apple.finder" ) );
        nint favorites = MacObjC.Send( defaults, MacObjC.Selector( "stringArrayForKey:" ),
          MacObjC.ToNSString( "FavoriteTagNames" ) );
        if (favorites == nint.Zero)
        {
          return ColorNames( Array.Empty<string>() );
        }

        int count = (int) MacObjC.Send( favorites, MacObjC.Selector( "count" ) );
        // A nil element becomes an empty string so positions stay aligned for the position-based
        // naming in ColorNames.
        return ColorNames( Enumerable.Range( 0, count ).Select( i =>
          MacObjC.FromNSString( MacObjC.Send( favorites, MacObjC.Selector( "objectAtIndex:" ),
            (nint) i ) ) ?? "" ).ToList() );
      } );
    }
    catch (Exception exception) when (exception is IOException or DllNotFoundException or EntryPointNotFoundException)
    {
      return ColorNames( Array.Empty<string>() );
    }
  }

  /// <summary>Encodes a tag, with a color number after a <c>\n</c> when it has one.</summary>
  internal static string Format(FileTag tag) =>
    tag.Color == TagColor.None ? tag.Name : $"{tag.Name}\n{(int) tag.Color}";

  /// <summary>
  /// Writes the bits of <c>com.apple.FinderInfo</c> that carry the color. The attribute is
  /// 32 bytes and rewriting it in place leaves every other byte and flag alone; bits 1 to 3
  /// of byte 9 hold the label.
  /// </summary>
  private static void UpdateFinderLabel(string path, TagColor color)
  {
    try
    {
      byte[]? info = ExtendedAttributes.Read( path, FinderInfoAttribute, true );
      // Anything other than a 32-byte block is left alone, so a file without Finder info never
      // gets one created here.
      if (info is not { Length: 32 })
      {
        return;
      }

      // Clears bits 1 to 3 (mask 0x0E) and puts the color index there; for example a color index
      // of 6 sets 6 << 1 = 0x0C, and the other bits of byte 9 are kept.
      byte updated = (byte) ((info[ 9 ] & ~0x0E) | ((int) color << 1));
      // Skipping an unchanged byte avoids rewriting the attribute when the label already matches.
      if (updated == info[ 9 ])
      {
        return;
      }
      info[ 9 ] = updated;
      ExtendedAttributes.Write( path, FinderInfoAttribute, info, true );
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      // The legacy color is secondary to the tags attribute.
    }
  }
}
