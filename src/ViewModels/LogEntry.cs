/*
 * Defines an immutable record holding one log line as two strings.
 */
namespace BioSortAI.ViewModels;

/// <summary>
/// Timestamp is plain text, so equality compares it as characters.
/// </summary>
public sealed record LogEntry(string Timestamp, string Message);
