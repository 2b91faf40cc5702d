using System;
using System.Collections.Generic;
using System.Globalization;

namespace VELTALOR.GS;

/// <summary>
/// Reads the <c>LevelRangeXpRates</c> setting, for example <c>1-50:10; 51-255:1</c>, into level ranges.
/// </summary>
public static class LevelRangeXpRates
{
public readonly record struct LevelRange(int FirstLevel, int LastLevel, double Rate)
{
/// <summary>
/// The first level the rate applies to.
/// </summary>
public int FirstLevel { get; init; } = FirstLevel;

/// <summary>
/// The last level the rate applies to.
/// </summary>
public int LastLevel { get; init; } = LastLevel;

/// <summary>
/// The rate applied to the XP gained while at a level in this range.
/// </summary>
public double Rate { get; init; } = Rate;
}

/// <summary>
/// The highest rate a level range may be given.
/// </summary>
public const double MaximumRate = 1000.0;

/// <summary>
/// Reads the setting: <c>first-last:rate</c> ranges separated by <c>;</c>. A single level, <c>20</c>, is
/// taken to mean <c>20-20</c>. Spaces are allowed, level ranges must not overlap, and every rate must be
/// above 0.
/// </summary>
public static bool TryParse(string spec, out LevelRange[] ranges, out string error)
{
ranges = [];
error = null;

if (string.IsNullOrWhiteSpace(spec))
{
error = "the setting is empty";
return false;
}

List<LevelRange> parsed = [];

foreach (string item in spec.Split(';'))
{
string trimmed = item.Trim();

// Empty items are skipped, so a trailing or doubled ; is allowed.
if (trimmed.Length is 0)
continue;

int colon = trimmed.IndexOf(':');

// Rejects a missing colon, a colon at the start, and more than one colon.
if (colon <= 0 || colon != trimmed.LastIndexOf(':'))
{
error = $"\"{trimmed}\" is not in the form first-last:rate";
return false;
}

string levels = trimmed[..colon].Trim();
string rateText = trimmed[(colon + 1)..].Trim();

int first, last;
int dash = levels.IndexOf('-');

if (dash < 0)
{
if (!TryLevel(levels, out first))
{
error = $"\"{levels}\" is not a level";
return false;
}

last = first;
}
else if (!TryLevel(levels[..dash].Trim(), out first) || !TryLevel(levels[(dash + 1)..].Trim(), out last))
{
error = $"\"{levels}\" is not a level range";
return false;
}

if (last < first)
{
error = $"\"{levels}\" ends before it starts";
return false;
}

// NaN passes both bound checks, so it is rejected by name. Float allows exponents, so 1e2 reads as
// 100.
if (!double.TryParse(rateText, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate)
|| double.IsNaN(rate) || double.IsInfinity(rate) || rate <= 0 || rate > MaximumRate)
{
error = $"\"{rateText}\" is not a rate above 0 and at most {MaximumRate.ToString(CultureInfo.InvariantCulture)}";
return false;
}

foreach (LevelRange range in parsed)
{
// Ranges include both ends, so 1-50 and 50-60 overlap at level 50.
if (first <= range.LastLevel && last >= range.FirstLevel)
{
error = $"{first}-{last} overlaps {range.FirstLevel}-{range.LastLevel}";
return false;
}
}

parsed.Add(new LevelRange(first, last, rate));
}

if (parsed.Count is 0)
{
error = "no ranges were given";
return false;
}

// Ranges keep the order they were given in and are not sorted.
ranges = [.. parsed];
return true;
}

private static bool TryLevel(string text, out int level)
{
// NumberStyles.None allows digits only, so signs, spaces and separators fail, while "007" still
// reads as 7. Levels run from 1 to 255.
return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out level) && level is >= 1 and <= 255;
}
}
