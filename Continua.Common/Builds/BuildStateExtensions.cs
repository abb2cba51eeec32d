/*
 * Classifies BuildState values with three extension methods, each a fixed set test, so callers
 * need not compare enum numbers. The sets overlap without nesting: Stopping and Cancelling count
 * as failure-or-stopped but not as finished, and FinishedInReview counts as finished but neither
 * as success nor as failure.
 */
namespace Continua.Modules.Builds.Common
{
	public static class BuildStateExtensions
	{
		/// <summary>
		/// Whether the build has come to an end (successfully or not); a promotable build is still open.
		/// </summary>
		public static bool IsFinished(this BuildState state)
		{
			switch (state)
			{
				case BuildState.CaptureFailed:
				case BuildState.VerificationFailed:
				case BuildState.Cancelled:
				case BuildState.Error:
				case BuildState.Failed:
				case BuildState.FinishedFailed:
				case BuildState.FinishedInReview:
				case BuildState.Successful:
				case BuildState.SucceededWithErrors:
				case BuildState.Promoted:
				case BuildState.PromotionCancelled:
				case BuildState.PromotionFailed:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Promoted counts as success, so a build that went through promotion still reads as
		/// successful; Promotable and PromotionPending are not in this list.
		/// </summary>
		public static bool IsSuccess(this BuildState state)
		{
			return state == BuildState.Successful || state == BuildState.SucceededWithErrors || state == BuildState.Promoted;
		}

		public static bool IsFailureOrStopped(this BuildState state)
		{
			switch (state)
			{
				case BuildState.CaptureFailed:
				case BuildState.VerificationFailed:
				case BuildState.Stopping:
				case BuildState.Cancelling:
				case BuildState.Cancelled:
				case BuildState.Error:
				case BuildState.Failed:
				case BuildState.FinishedFailed:
				case BuildState.PromotionCancelled:
				case BuildState.PromotionFailed:
					return true;
				default:
					return false;
			}
		}
	}
}
