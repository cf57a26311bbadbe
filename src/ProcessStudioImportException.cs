/*
 * Subclasses InvalidOperationException, passing the message to its base and keeping the code in a
 * readonly field set once.
 */
using System;

public sealed class ProcessStudioImportException : InvalidOperationException {
    public readonly string Code;
    public ProcessStudioImportException(string code, string message) : base(message) {
        Code = code;
    }
}
