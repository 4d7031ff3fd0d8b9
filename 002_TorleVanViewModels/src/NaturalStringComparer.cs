/*
 * Orders strings by walking both in step through runs of digits or non-digits: digit runs compare
 * by numeric value, other runs compare culture-aware ignoring case, and a digit run sorts before a
 * non-digit run. Ties fall back to leftover length, then ordinal order.
 */
using System.Globalization;

namespace TorleVan.ViewModels;

/// <summary>
/// Compares strings the way Explorer orders named things: runs of digits are compared as numbers, so
/// <c>File2</c> comes before <c>File10</c>, and letters are compared case-insensitively according to
/// the culture.
/// </summary>
public sealed class NaturalStringComparer : IComparer<string?> {
  public static NaturalStringComparer Instance { get; } = new NaturalStringComparer();

  private static CompareInfo Culture { get => CultureInfo.CurrentCulture.CompareInfo; }

  public int Compare(string? x, string? y) {
    if (ReferenceEquals(x, y))
      return 0;

    if (x is null)
      return -1;
    if (y is null)
      return 1;

    int xi = 0;
    int yi = 0;
    while (xi < x.Length && yi < y.Length) {
      bool xDigit = char.IsAsciiDigit(x[xi]);
      bool yDigit = char.IsAsciiDigit(y[yi]);

      int xEnd = RunEnd(x, xi, xDigit);
      int yEnd = RunEnd(y, yi, yDigit);

      int result;
      if (xDigit && yDigit) {
        result = CompareNumbers(x.AsSpan(xi, xEnd - xi), y.AsSpan(yi, yEnd - yi));
      } else if (xDigit != yDigit) {
        result = xDigit ? -1 : 1;
      } else {
        result = Culture.Compare(x, xi, xEnd - xi, y, yi, yEnd - yi, CompareOptions.IgnoreCase);
      }

      if (result != 0)
        return result;

      xi = xEnd;
      yi = yEnd;
    }

    // Example: "a1" and "a1b" tie on every run, leaving 0 against 1 characters, so "a1" sorts
    // first.
    int length = (x.Length - xi).CompareTo(y.Length - yi);
    return length == 0 ? string.CompareOrdinal(x, y) : length;
  }

  private static int RunEnd(string s, int start, bool digits) {
    int end = start;
    while (end < s.Length && char.IsAsciiDigit(s[end]) == digits)
      end++;
    return end;
  }

  private static int CompareNumbers(ReadOnlySpan<char> a, ReadOnlySpan<char> b) {
    // Leading zeros are dropped so "007" equals "7"; then the shorter run is smaller and equal
    // lengths compare digit by digit, so runs of any length never overflow.
    ReadOnlySpan<char> x = a.TrimStart('0');
    ReadOnlySpan<char> y = b.TrimStart('0');

    int length = x.Length.CompareTo(y.Length);
    return length == 0 ? x.SequenceCompareTo(y) : length;
  }
}
