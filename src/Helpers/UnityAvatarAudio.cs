/*
 * Hands synthesized WAV file URLs to the Unity avatar and relays stop and pause commands to it.
 * Delivery first waits out a user pause and records the URL. It then tries the file receiver,
 * falls back to the second receiver, and waits for Unity to consume the IPC file. Stop and toggle
 * commands go to both receivers without awaiting them, and the user pause on AppServices.Speech is
 * updated alongside.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using BellaLio.App.Services;

namespace BellaLio.App.Helpers
{
	public static class UnityAvatarAudio
	{
		private const string TtsToFileReceiver = "AndroidTTSToFile";

		private const string TtsReceiver = "AndroidTTSReceiver";

		private const string AudioFileReadyMethod = "OnAudioFileReady";

		private const string StopPlaybackMethod = "StopAssistantPlayback";

		private const string TogglePauseResumeMethod = "TogglePauseResume";

		private static readonly string[] Receivers = new string[2] { TtsToFileReceiver, TtsReceiver };

		private static string? lastWavFileUrl;

		public static string? LastWavFileUrl
		{
			get { return lastWavFileUrl; }
			private set { lastWavFileUrl = value; }
		}

		public static async Task<bool> DeliverWavToUnityAsync(string? fileUrl, CancellationToken ct = default(CancellationToken))
		{
			string url = fileUrl?.Trim() ?? string.Empty;
			if (url.Length == 0)
			{
				return false;
			}
			await AppServices.Speech.WaitWhileUserPausedAsync(ct).ConfigureAwait(false);
			// If the user is still paused once the wait returns, nothing is delivered.
			if (AppServices.Speech.IsUserPaused)
			{
				return false;
			}
			// Recorded before the running check, so LastWavFileUrl holds the latest requested clip
			// even when Unity is down.
			LastWavFileUrl = url;
			if (!AppServices.Unity.IsRunning)
			{
				return false;
			}
			string? ipcPath = null;
			try
			{
				ipcPath = await AppServices.Unity.SendMessageAndGetPathAsync(TtsToFileReceiver, AudioFileReadyMethod, url);
			}
			catch (Exception ex)
			{
				DebugLog.Info("Unity WAV → AndroidTTSToFile failed: " + ex.Message);
			}
			// The fallback receiver is tried only when the first one throws or returns no path.
			if (ipcPath == null)
			{
				try
				{
					ipcPath = await AppServices.Unity.SendMessageAndGetPathAsync(TtsReceiver, AudioFileReadyMethod, url);
				}
				catch (Exception ex)
				{
					DebugLog.Info("Unity WAV → AndroidTTSReceiver failed: " + ex.Message);
				}
			}
			if (ipcPath == null)
			{
				return false;
			}
			bool consumed = await UnityHostService.WaitForIpcFileConsumedAsync(ipcPath, 1200, ct);
			UnityAvatarBridge.ReleaseUnityMouseCaptureOnly();
			// A pause raised while waiting turns the result false even though Unity consumed the
			// file.
			return consumed && !AppServices.Speech.IsUserPaused;
		}

		public static void DeliverWavToUnity(string? fileUrl)
		{
			// The task is discarded, so its result and any exception are not observed by the
			// caller.
			DeliverWavToUnityAsync(fileUrl);
		}

		public static void StopAssistantPlaybackAndClear()
		{
			foreach (string receiverName in Receivers)
			{
				_ = AppServices.Unity.SendMessageAsync(receiverName, StopPlaybackMethod, "");
			}
			try
			{
				// Any error from clearing the pause is swallowed after the stop messages are sent.
				AppServices.Speech.ClearUserPause();
			}
			catch
			{
			}
		}

		public static void TogglePauseResume()
		{
			foreach (string receiverName in Receivers)
			{
				_ = AppServices.Unity.SendMessageAsync(receiverName, TogglePauseResumeMethod, "");
			}
		}

		public static void RequestUserTapPauseOrResume()
		{
			// The pause flips before the log line, so the message reports the new state.
			AppServices.Speech.ToggleUserPause();
			TogglePauseResume();
			DebugLog.Info(AppServices.Speech.IsUserPaused ? "Face pause — pipeline gated, Unity TogglePauseResume sent." : "Face resume — pipeline open, Unity TogglePauseResume sent.");
		}
	}
}
