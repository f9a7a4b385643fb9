/*
 * Turns conversation and playback events into Unity avatar messages and input-routing changes.
 * Static state tracks a pending greeting, the last landscape value sent, and two toggles for
 * framing and locked chrome input. Listening state goes to UnityBridge SetListening. Landscape
 * framing goes through SendLandscapeChatOpen, which skips sends that are unchanged or disabled.
 * PreferUnityAvatarInput chooses between toggling a pause and forwarding a click, depending on
 * whether audio is active and chrome input is locked.
 */
using System;
using System.Threading.Tasks;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers
{
	public static class UnityAvatarBridge
	{
		/// <summary>
		/// Set when a greeting is queued; the next playback start consumes it instead of sending
		/// listening=true.
		/// </summary>
		private static bool greetingScheduled;

		/// <summary>
		/// Last value sent to SetLandscapeChatOpen; null means nothing is cached, so the next value
		/// is not deduplicated.
		/// </summary>
		private static string? lastLandscapeChatOpenValue;

		private static bool landscapeFramingEnabled = true;

		/// <summary>
		/// When true, playback makes Unity hit-testing transparent, and taps go to pause/resume or
		/// study-safe input instead of talk chrome mode.
		/// </summary>
		private static bool lockTalkChromeInput;

		public static bool LandscapeFramingEnabled
		{
			get { return landscapeFramingEnabled; }
			set { landscapeFramingEnabled = value; }
		}

		public static bool LockTalkChromeInput
		{
			get { return lockTalkChromeInput; }
			set { lockTalkChromeInput = value; }
		}

		public static void NotifyGreetingScheduled()
		{
			greetingScheduled = true;
		}

		public static void OnStartConversation()
		{
			greetingScheduled = false;
			_ = SendListeningAsync(listening: false);
		}

		public static void OnUserListeningStarted()
		{
			_ = SendListeningAsync(listening: true);
		}

		public static void OnUserListeningEnded()
		{
			_ = SendListeningAsync(listening: false);
		}

		public static void OnAssistantWavScheduled()
		{
		}

		public static void OnAssistantWavPlaybackStarted()
		{
			NudgeInputCaptureRelease();
			if (LockTalkChromeInput)
			{
				AppServices.Unity.SetUnityHitTestTransparent(transparent: true);
			}
			// Only the greeting clip skips the listening=true message; later clips send it.
			if (greetingScheduled)
			{
				greetingScheduled = false;
			}
			else
			{
				_ = SendListeningAsync(listening: true);
			}
		}

		public static void OnAssistantWavPlaybackFinished()
		{
			NudgeInputCaptureRelease();
			// While the user is paused, hit-testing stays transparent as it was set at playback
			// start.
			if (LockTalkChromeInput && !AppServices.Speech.IsUserPaused)
			{
				AppServices.Unity.SetUnityHitTestTransparent(transparent: false);
			}
			_ = SendListeningAsync(listening: false);
		}

		public static void PreferUnityAvatarInput(int? clickX = null, int? clickY = null)
		{
			// A user pause counts as active audio, so a tap while paused resumes instead of
			// forwarding a click.
			bool audioActive = AppServices.Speech.IsSpeaking || AppServices.Speech.IsSynthesizing || AppServices.Speech.IsUserPaused;
			if (LockTalkChromeInput)
			{
				if (audioActive)
				{
					AppServices.Unity.SetUnityHitTestTransparent(transparent: true);
					UnityAvatarAudio.RequestUserTapPauseOrResume();
				}
				else
				{
					AppServices.Unity.SetStudyChromeSafeInput();
				}
			}
			else if (audioActive)
			{
				AppServices.Unity.SetTalkChromeInputMode(chromeActive: true);
				AppServices.Unity.ReleaseMouseCaptureOnly();
				UnityAvatarAudio.RequestUserTapPauseOrResume();
			}
			else
			{
				AppServices.Unity.SetTalkChromeInputMode(chromeActive: false);
				AppServices.Unity.ReleaseMouseCaptureOnly();
				// A click is forwarded only when both coordinates are given and no audio is
				// active.
				if (clickX.HasValue && clickY.HasValue)
				{
					AppServices.Unity.ForwardUnityClick(clickX.Value, clickY.Value);
				}
			}
		}

		public static void PreferTalkChromeInput()
		{
			if (LockTalkChromeInput)
			{
				AppServices.Unity.SetStudyChromeSafeInput();
			}
			else
			{
				AppServices.Unity.SetTalkChromeInputMode(chromeActive: true);
			}
		}

		public static void SetTalkChromeInputMode(bool chromeActive)
		{
			AppServices.Unity.SetTalkChromeInputMode(chromeActive);
		}

		public static void ReleaseUnityInputCapture()
		{
			AppServices.Unity.ReleaseMouseCaptureOnly();
		}

		public static void ReleaseUnityMouseCaptureOnly()
		{
			AppServices.Unity.ReleaseMouseCaptureOnly();
		}

		public static void NudgeInputCaptureRelease()
		{
			AppServices.Unity.ReleaseMouseCaptureOnly();
		}

		/// <summary>
		/// With the defaults this makes 12 releases spaced 250 ms apart, about 3 seconds; a count
		/// of zero or less sends nothing.
		/// </summary>
		public static async Task BurstReleaseMouseCaptureAsync(int count = 12, int delayMs = 250)
		{
			int num = 0;
			while (num < count)
			{
				AppServices.Unity.ReleaseMouseCaptureOnly();
				await Task.Delay(delayMs).ConfigureAwait(continueOnCapturedContext: false);
				num++;
			}
		}

		public static void Reset()
		{
			greetingScheduled = false;
			lastLandscapeChatOpenValue = null;
			LockTalkChromeInput = false;
			AppServices.Unity.ReleaseMouseCaptureOnly();
			_ = SendListeningAsync(listening: false);
			// This runs after the cache is cleared, so "true" is sent again when framing is
			// enabled and Unity is running.
			SetLandscapeShiftRight(shiftRight: false);
		}

		public static void SetLandscapeShiftRight(bool shiftRight)
		{
			// The value is inverted: shiftRight true sends "false", and false sends "true"; the
			// framing toggle always applies.
			SendLandscapeChatOpen((!shiftRight) ? "true" : "false", respectLandscapeFramingToggle: true);
		}

		public static void SetLandscapeChatOpen(bool chatOpen, bool force = false)
		{
			// force bypasses LandscapeFramingEnabled but not the running check or deduplication.
			SendLandscapeChatOpen(chatOpen ? "true" : "false", !force);
		}

		public static void SetWindowsEmbedPortrait(bool portrait)
		{
			if (AppServices.Unity.IsRunning)
			{
				_ = AppServices.Unity.SendMessageAsync("UnityBridge", "SetWindowsEmbedPortrait", portrait ? "true" : "false");
			}
		}

		private static void SendLandscapeChatOpen(string value, bool respectLandscapeFramingToggle = true)
		{
			if (respectLandscapeFramingToggle && !LandscapeFramingEnabled)
			{
				return;
			}
			// The value is cached only when actually sent, so a send skipped while Unity was down
			// goes out on the next call.
			if (AppServices.Unity.IsRunning && !string.Equals(lastLandscapeChatOpenValue, value, StringComparison.Ordinal))
			{
				lastLandscapeChatOpenValue = value;
				_ = AppServices.Unity.SendMessageAsync("UnityBridge", "SetLandscapeChatOpen", value);
			}
		}

		private static async Task SendListeningAsync(bool listening)
		{
			// When Unity is not running, the listening change is dropped, not queued.
			if (AppServices.Unity.IsRunning)
			{
				await AppServices.Unity.SendMessageAsync("UnityBridge", "SetListening", listening ? "true" : "false");
			}
		}
	}
}
