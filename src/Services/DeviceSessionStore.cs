/*
 * Gives this install a persistent session id and device id and watches the backend for the account
 * being taken over by another device. The ids are loaded from a JSON file under
 * LocalApplicationData at construction and are created and saved lazily when missing. After
 * sign-in, RegisterAfterSignInAsync posts the device to the backend and starts a background poll
 * of v1/users/me. The poll signs the user out when the server reports the session was revoked for
 * another device. One CancellationTokenSource is shared by StartPolling, Stop and the auth-state
 * handler, so starting a new poll always cancels the previous one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BellaLio.App.Models;

namespace BellaLio.App.Services;

/// <summary>
/// Carries the values needed to continue a one-time-password check: the token, the email, the
/// expiry and the other device's name.
/// </summary>
public sealed class DeviceOtpRequiredException : Exception
{
	public string OtpToken { get; }
	public string Email { get; }
	public int ExpiresIn { get; }
	public string OtherDeviceName { get; }

	public DeviceOtpRequiredException(string otpToken, string email, int expiresIn, string otherDeviceName)
		: base("device_otp_required")
	{
		OtpToken = otpToken;
		Email = email;
		ExpiresIn = expiresIn;
		OtherDeviceName = otherDeviceName;
	}
}

public sealed class DeviceSessionStore
{
	public const string SessionReplacedMessage =
		"Your account was signed in on another device. Please sign in again to use this device.";

	private readonly AppConfig _config;
	private readonly FirebaseAuthService _auth;
	private readonly HttpClient _http;
	private readonly string _prefsPath;

	/// <summary>
	/// Belongs to the single active poll loop; every restart cancels it and replaces it.
	/// </summary>
	private CancellationTokenSource? _pollCts;
	private string? _sessionId;
	private string? _deviceId;

	public DeviceSessionStore(AppConfig config, FirebaseAuthService auth)
	{
		_config = config;
		_auth = auth;
		// The base URL is forced to end in exactly one slash, so relative paths such as
		// "v1/users/me" are appended to the base path instead of replacing its last segment.
		_http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/") };
		_prefsPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"BellaLio",
			"device_session.json");
		// Loading happens before the auth subscription, so persisted ids are in place before any
		// poll can start.
		LoadFromDisk();
		_auth.AuthStateChanged += OnAuthChanged;
	}

	public string LocalSessionId => _sessionId ??= CreateAndPersistSessionId();

	public string DeviceId => _deviceId ??= CreateAndPersistDeviceId();

	public string DeviceLabel()
	{
		try
		{
			// Produces a label such as "MACHINE (Win32NT)"; if reading the environment throws,
			// "Windows" is used instead.
			return $"{Environment.MachineName} ({Environment.OSVersion.Platform})".Trim();
		}
		catch
		{
			return "Windows";
		}
	}

	public async Task RegisterAfterSignInAsync(CancellationToken ct = default)
	{
		if (_auth.CurrentUser == null)
			return;

		EnsureLocalIds();
		// A fresh session id is generated on every registration, replacing any loaded one, while
		// the device id is kept.
		CreateAndPersistSessionId();
		// Polling starts before the token is fetched, so replacement is still watched for when
		// registration is skipped or fails.
		StartPolling();

		var token = await _auth.GetIdTokenAsync(ct, false);
		if (string.IsNullOrEmpty(token))
			return;

		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Post, "v1/auth/register-device");
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			request.Content = new StringContent(
				JsonSerializer.Serialize(new Dictionary<string, string>
				{
					["device_id"] = DeviceId,
					["device_name"] = DeviceLabel(),
				}),
				Encoding.UTF8,
				"application/json");
			var appKey = _config.BellaLioAppApiKey.Trim();
			if (!string.IsNullOrEmpty(appKey))
				request.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);

			// The response is disposed without checking its status, because success is not
			// required here.
			using var response = await _http.SendAsync(request, ct);
		}
		catch
		{
			// Registration is best effort; the poll still detects replacement.
		}
	}

	/// <summary>Watch for replacement without calling <c>register-device</c> first.</summary>
	public void StartWatchingOnly()
	{
		if (_auth.CurrentUser == null)
			return;
		EnsureLocalIds();
		// Reads the field once so the check and the early return use the same instance; a live,
		// uncancelled loop means nothing needs to start.
		var cts = _pollCts;
		if (cts is { IsCancellationRequested: false })
			return;
		StartPolling();
	}

	public void Stop() => _pollCts?.Cancel();

	private void OnAuthChanged()
	{
		// Any change ends the current loop first; a new one starts only while a user is signed in.
		_pollCts?.Cancel();
		if (_auth.CurrentUser == null)
			return;
		StartPolling();
	}

	private void StartPolling()
	{
		_pollCts?.Cancel();
		_pollCts = new CancellationTokenSource();
		// Fire-and-forget: PollSessionAsync catches its own exceptions, so nothing awaits this
		// task.
		_ = PollSessionAsync(_pollCts.Token);
	}

	private async Task PollSessionAsync(CancellationToken ct)
	{
		// Give register-device POST time to finish or fail before the first watch.
		try
		{
			await Task.Delay(TimeSpan.FromSeconds(8), ct);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		while (!ct.IsCancellationRequested && _auth.CurrentUser != null)
		{
			try
			{
				var token = await _auth.GetIdTokenAsync(ct, false);
				// A missing token ends the loop; it does not retry.
				if (string.IsNullOrEmpty(token))
					break;

				using var request = new HttpRequestMessage(HttpMethod.Get, "v1/users/me");
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
				var appKey = _config.BellaLioAppApiKey.Trim();
				if (!string.IsNullOrEmpty(appKey))
					request.Headers.TryAddWithoutValidation("X-BellaLio-App-Key", appKey);

				using var response = await _http.SendAsync(request, ct);
				// Only a 401 whose body names session_revoked_other_device signs the user out;
				// other 401s and errors keep the loop polling, and so does a sign-out the auth
				// service ignores (the loop ends once the user is signed out).
				if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					var body = await response.Content.ReadAsStringAsync(ct);
					if (body.Contains("session_revoked_other_device", StringComparison.OrdinalIgnoreCase))
						_auth.SignOutWithMessage(SessionReplacedMessage);
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// Only cancellation of this loop's own token stops polling. Other cancellations,
				// such as an HttpClient timeout, fall to the general catch and polling continues.
				break;
			}
			catch
			{
				// Ignore transient network errors.
			}

			try
			{
				// Checks run every 20 seconds after the first 8-second delay.
				await Task.Delay(TimeSpan.FromSeconds(20), ct);
			}
			catch (OperationCanceledException)
			{
				break;
			}
		}
	}

	private void EnsureLocalIds()
	{
		_sessionId ??= CreateAndPersistSessionId();
		_deviceId ??= CreateAndPersistDeviceId();
	}

	private string CreateAndPersistSessionId()
	{
		var id = Guid.NewGuid().ToString("N");
		_sessionId = id;
		SaveToDisk();
		return id;
	}

	private string CreateAndPersistDeviceId()
	{
		// The format is "win_", the machine name, "_" and 32 hex digits, so the fixed part is 37
		// characters. Truncation to 80 applies only when the machine name exceeds 43 characters,
		// and it then cuts into the GUID.
		var id = $"win_{Environment.MachineName}_{Guid.NewGuid():N}";
		if (id.Length > 80)
			id = id[..80];
		_deviceId = id;
		SaveToDisk();
		return id;
	}

	private void LoadFromDisk()
	{
		try
		{
			if (!File.Exists(_prefsPath))
				return;
			var persisted = JsonSerializer.Deserialize<DeviceSessionPersisted>(
				File.ReadAllText(_prefsPath));
			// A file missing either field leaves that id null, so the lazy getters regenerate and
			// save it later.
			_sessionId = persisted?.SessionId;
			_deviceId = persisted?.DeviceId;
		}
		catch
		{
			// Ignore corrupt local state.
		}
	}

	private void SaveToDisk()
	{
		try
		{
			var dir = Path.GetDirectoryName(_prefsPath)!;
			Directory.CreateDirectory(dir);
			// Both ids are written together each time, so saving one keeps the other's current
			// value on disk.
			var payload = JsonSerializer.Serialize(new DeviceSessionPersisted
			{
				SessionId = _sessionId,
				DeviceId = _deviceId,
			});
			File.WriteAllText(_prefsPath, payload);
		}
		catch
		{
			// Ignore persistence failures.
		}
	}

	private sealed class DeviceSessionPersisted
	{
		public string? SessionId { get; set; }
		public string? DeviceId { get; set; }
	}
}
