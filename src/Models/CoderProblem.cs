/*
 * Immutable description of one coding problem with its Python starter code; every property must be
 * set when it is created.
 */
namespace BellaLio.App.Models;

public sealed class CoderProblem
{
    public required string Id          { get; init; }
    public required string Title       { get; init; }
    public required string Difficulty  { get; init; }
    public required string Description { get; init; }
    public required string StarterPython { get; init; }
}
