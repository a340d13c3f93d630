/*
 * Immutable record of a profile update: profiles, build version, history path.
 */
namespace SecretOfTheStars.Companion.Core;

public sealed record ProfileUpdateHistory(
	string Profile,
	string PreviousProfile,
	string BuildVersion,
	string HistoryPath
);
