/*
 * Results of parsing override text and of migrating older configured speeds.
 */
using System.Collections.Generic;

namespace ActionSpeed.Core;

public sealed record ParsedOverrides(
    IReadOnlyDictionary<int, float> Speeds, IReadOnlyList<string> Rejected);

public sealed record Migration(
    ConfiguredSpeeds Speeds, IReadOnlyList<string> RetiredKeys);
