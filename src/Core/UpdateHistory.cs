/*
 * Immutable record of state before an update, with receipt details and copied files.
 */
using System;
using System.Collections.Generic;

namespace SecretOfTheStars.Companion.Core;

/// <summary>
/// Record equality compares CopiedFiles by reference, not by its entries.
/// </summary>
internal sealed record UpdateHistory(
	string Profile,
	string PreviousProfile,
	string PreviousSelectionBase64,
	string PreviousManifestSha256,
	string PreviousExecutableSha256,
	string TargetReceiptPath,
	string TargetReceiptSha256,
	Dictionary<string, string> CopiedFiles,
	DateTime CreatedUtc
);
