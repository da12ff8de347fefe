/*
 * Positional record holding a label, a path string and a description.
 */
namespace BellaRo;
internal record ModLocation(string Label, string Path, string Description);
