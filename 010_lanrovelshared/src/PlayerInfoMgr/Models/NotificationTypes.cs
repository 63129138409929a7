/*
 * Holds the notification type strings for profile change reviews and public game share requests
 * and responses. Each uses nameof, so its value is the same text as its name.
 */
namespace lanrovel.shared.PlayerInfoMgr.Models;

public static class NotificationTypes
{
	public const string ProfileChangeReviewRequest = nameof(ProfileChangeReviewRequest);
	public const string ProfileChangeReviewResponse = nameof(ProfileChangeReviewResponse);
	public const string GamePublicShareRequest = nameof(GamePublicShareRequest);
	public const string GamePublicShareResponse = nameof(GamePublicShareResponse);
}
