using System;

namespace CaptainsDeck.Core.Operations;

/// <summary>What a planner hands to <see cref="IOperationPrompt"/> when a real item already
/// exists at the target.</summary>
public sealed record ConflictInfo(
    string SourcePath,
    long SourceSize,
    DateTime SourceModifiedUtc,
    string TargetPath,
    long TargetSize,
    DateTime TargetModifiedUtc);
