/*
 * Outcome of a hardware comparison: pass flag, achieved score, required score and reason.
 */
namespace Plugin.Platform.Token.Models;

internal sealed record HardwareMatchResult(bool Passed, int Score, int MinimumScore, string Reason);
