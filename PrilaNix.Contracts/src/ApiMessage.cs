/*
 * Holds a single text message in one immutable record.
 */
namespace PrilaNix.Contracts;

public sealed record ApiMessage(
    string Message);
