/*
 * Immutable record giving the field, code and message of one validation problem.
 */
namespace ElnoRa.Core;

public sealed record ValidationIssue(string Field, string Code, string Message);
