/*
 * Pairs a Where text with a What text for one callout.
 */
namespace Advisories;

public sealed record Callout(string Where, string What);
