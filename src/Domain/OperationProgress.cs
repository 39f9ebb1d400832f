/*
 * One progress report: an overall percent and a line of text.
 */
namespace TelneBex.Domain;

public sealed record OperationProgress(int Percent, string Text);
