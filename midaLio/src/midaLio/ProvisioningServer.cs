using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
// The app builds this file for Windows; the tests build it for plain net10.0, without the parts
// that need WPF or the Windows WLAN scan (the set-up page, the connected event, the Wi-Fi list).
#if WINDOWS
using System.Windows;
#endif
using Newtonsoft.Json;
using Zenvatix.Matter.Core.Utilities.Onboarding;
using Zenvatix.Matter.Shared;

namespace midaLio
{
	public sealed class ProvisioningServer : IDisposable
	{
		private sealed class ProvisionReporter : IDeviceStatusListener
		{
			private readonly ProvisioningServer server;
			private readonly int parseId;

			public ProvisionReporter(ProvisioningServer server, int parseId)
			{
				this.server = server;
				this.parseId = parseId;
			}

			public void OnStatusChanged(DeviceStatus result, string message, string detail = null)
			{
				server.AddLogEntry(parseId, result, message, detail);
			}
		}

		private sealed class WifiCredentials
		{
			[JsonProperty("ssid")]
			public string Ssid { get; set; }

			[JsonProperty("passphrase")]
			public string Passphrase { get; set; }
		}

		private readonly TcpServer server;

		private readonly PairingRequestQueue discovery;

		private readonly IWifiProvider wifi;

		private readonly object syncRoot = new object();

		private readonly List<LogEntry> entries = new List<LogEntry>();

		private int parseCounter;

		private int sequence;

		private readonly string sessionId;

		private bool disposed;

		private EventHandler connectedHandlers;

		private bool connected;

		public ProvisioningServer(PairingRequestQueue discovery, IWifiProvider wifi)
		{
			this.discovery = discovery;
			this.wifi = wifi;
			sessionId = CreateSessionId();
			server = new TcpServer(HandleRequestAsync);
		}

		public string GetSessionId()
		{
			return sessionId;
		}

		public string GetSessionPath()
		{
			return StringCipher.Decode("Xiwu") + GetSessionId();
		}

		public int Port => server.Port;

		public void AddConnected(EventHandler handler)
		{
			EventHandler eventHandler = connectedHandlers;
			EventHandler previous;
			do
			{
				previous = eventHandler;
				EventHandler value = (EventHandler)Delegate.Combine(previous, handler);
				eventHandler = Interlocked.CompareExchange(ref connectedHandlers, value, previous);
			}
			while (eventHandler != previous);
		}

		public void RemoveConnected(EventHandler handler)
		{
			EventHandler eventHandler = connectedHandlers;
			EventHandler previous;
			do
			{
				previous = eventHandler;
				EventHandler value = (EventHandler)Delegate.Remove(previous, handler);
				eventHandler = Interlocked.CompareExchange(ref connectedHandlers, value, previous);
			}
			while (eventHandler != previous);
		}

		public bool IsConnected()
		{
			return connected;
		}

		private void SetConnected(bool value)
		{
			connected = value;
		}

		public bool IsListening()
		{
			return server.Start();
		}

		private static string CreateSessionId()
		{
			return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-')
				.Replace('/', '_');
		}

		private async Task<ApiResponse> HandleRequestAsync(ClientState request)
		{
			string path = request.GetPassword().TrimEnd('/');
			string subPath;
			if (!TryGetSubPath(path, out subPath))
			{
				return ApiResponse.CreateNotFound();
			}
#if WINDOWS
			if (request.GetUserName() == StringCipher.Decode("NhpV") && subPath.Length == 0)
			{
				MarkConnected();
				return ApiResponse.CreateOk(ResourceText.ReplaceToken(GetSessionPath()));
			}
#endif
			if (request.GetUserName() == StringCipher.Decode("IRBSNw==") && subPath == StringCipher.Decode("XixiAi8="))
			{
				return await HandleQrAsync(request.GetSalt());
			}
			if (request.GetUserName() == StringCipher.Decode("NhpV") && subPath == "/events")
			{
				return GetEventsAfter(request.GetIntOrDefault("since", 0));
			}
#if WINDOWS
			if (request.GetUserName() == StringCipher.Decode("NhpV") && subPath == "/state")
			{
				return await GetNetworksAsync(request.GetHeaders().ContainsKey(StringCipher.Decode("AzpyACDQ")));
			}
#endif
			if (request.GetUserName() == StringCipher.Decode("IRBSNw==") && subPath == "/wifi")
			{
				return SelectNetwork(request.GetSalt());
			}
			return ApiResponse.CreateNotFound();
		}

		private bool TryGetSubPath(string path, out string subPath)
		{
			subPath = null;
			if (!path.StartsWith(StringCipher.Decode("Xiwu"), StringComparison.Ordinal))
			{
				return false;
			}
			int slash = path.IndexOf('/', 3);
			string token = slash < 0 ? path.Substring(3) : path.Substring(3, slash - 3);
			if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(GetSessionId())))
			{
				return false;
			}
			subPath = slash < 0 ? string.Empty : path.Substring(slash);
			return true;
		}

		private void MarkConnected()
		{
			if (IsConnected())
			{
				return;
			}
			SetConnected(true);
			Logger.Info(StringCipher.Decode("ITduDSTt7sofDGQQMtfixQ=="), "Client connected", "Setup page opened");
#if WINDOWS
			Application.Current?.Dispatcher.InvokeAsync(RaiseConnected);
#endif
		}

		private async Task<ApiResponse> HandleQrAsync(byte[] image)
		{
			if (image == null || image.Length == 0)
			{
				return CreateStatusResponse("NotFound", 0, "Not Found");
			}
			int parseId = Interlocked.Increment(ref parseCounter);
			string text = await QrImageReader.DecodeQrAsync(image);
			if (text == null)
			{
				AddLogEntry(parseId, DeviceStatus.NotRecognised, "Not Found");
				return CreateStatusResponse("NotRecognised", parseId, StringCipher.Decode("MjB0DyWe48QFf3MGINqt3xk6IQAu2uiFURloDy2e+cMUf2cRINPoh1E3bg8lnv7fGDNtQyDQ6YsQKW4KJZ7qxxAtZE0="));
			}
			QrCodePayload result;
			if (!QrImageReader.TryParsePayload(text, out result))
			{
				AddLogEntry(parseId, DeviceStatus.NotMatter, StringCipher.Decode("IzpgB2Hfrfojf2IMJdut3xk+dUMoza3FHishAmHz7N8FOnNDMtv53gF/Ygwl2w=="));
				return CreateStatusResponse(StringCipher.Decode("HzB1LiDK+c4D"), parseId, "Unsupported");
			}
			Logger.Info(StringCipher.Decode("ITduDSTt7sofDGQQMtfixQ=="), StringCipher.Decode("MDxiBjHK3sgQMUAQONDu"), StringCipher.Decode("IjxgDWE=") + parseId + StringCipher.Decode("US1kAiWe") + result);
			if (result.SupportsBle && !wifi.HasCredentials())
			{
				return CreateStatusResponse("ControllerUnavailable", parseId, "Controller Unavailable");
			}
			AddLogEntry(parseId, DeviceStatus.Queued, StringCipher.Decode("IjxgDS/b6YsQf2UGN9fuzlEoaBcpnunCAjxzCizX48oFMHNDccY=") + result.Discriminator.ToString(StringCipher.Decode("KWw=")));
			if (!discovery.TryEnqueue(result, new ProvisionReporter(this, parseId)))
			{
				AddLogEntry(parseId, DeviceStatus.Failed, "Internal");
				return CreateStatusResponse(StringCipher.Decode("EypyGg=="), parseId, "Failed");
			}
			return CreateStatusResponse(StringCipher.Decode("EDxiBjHK6M8="), parseId, StringCipher.Decode("IjxgDS/b6YVRF2ANJdfjzFE2dUM10a3fGTohByTI5MgUvYHF"));
		}

		private ApiResponse CreateStatusResponse(string status, int parseId, string message)
		{
			lock (syncRoot)
			{
				return ApiResponse.CreateSignedOk(JsonConvert.SerializeObject(new StatusResponse<string, int, int, string>(status, parseId, sequence, message)));
			}
		}

		private ApiResponse GetEventsAfter(int after)
		{
			lock (syncRoot)
			{
				return ApiResponse.CreateSignedOk(JsonConvert.SerializeObject(new EventBatch<int, List<LogEntry>>(sequence, entries.Where(entry => entry.C > after).ToList())));
			}
		}

		private void AddLogEntry(int parseId, DeviceStatus result, string message, string detail = null)
		{
			LogEntry item = new LogEntry(parseId, result, message, detail);
			lock (syncRoot)
			{
				item.C = ++sequence;
				entries.Add(item);
				if (entries.Count > 200)
				{
					entries.RemoveAt(0);
				}
			}
		}

#if WINDOWS
		private async Task<ApiResponse> GetNetworksAsync(bool refresh)
		{
			IReadOnlyList<WifiNetwork> networks = ((!refresh) ? WifiScanner.GetCachedNetworks() : (await WifiScanner.ScanAsync()));
			return ApiResponse.CreateSignedOk(JsonConvert.SerializeObject(new NetworkPair<string, IEnumerable<NetworkTriple<string, bool, bool>>>(wifi.GetSsid(), networks.Select((WifiNetwork network) => new NetworkTriple<string, bool, bool>(network.GetSsid(), network.GetSecured(), network.GetConnected())))));
		}
#endif

		private ApiResponse SelectNetwork(byte[] body)
		{
			WifiCredentials credentials = ParseCredentials(body);
			if (credentials == null || string.IsNullOrWhiteSpace(credentials.Ssid))
			{
				return CreateWifiResponse(false, "Bad Request");
			}
			string ssid = credentials.Ssid.Trim();
			string passphrase = credentials.Passphrase ?? string.Empty;
			if (Encoding.UTF8.GetByteCount(ssid) > 32)
			{
				return CreateWifiResponse(false, StringCipher.Decode("JTdgF2HQ6N8GMHMIYdDsxhR/aBBhyuLEUTNuDSae+cRRN2ANJZ75xFE+IQckyOTIFHE="));
			}
			if (Encoding.UTF8.GetByteCount(passphrase) > 64)
			{
				return CreateWifiResponse(false, "Invalid Passphrase");
			}
			wifi.SetCredentials(ssid, passphrase);
			Logger.Info(StringCipher.Decode("ITduDSTt7sofDGQQMtfixQ=="), StringCipher.Decode("Ijp1LSTK+sQDNA=="), "ssid=" + ssid + StringCipher.Decode("Vg=="));
			return CreateWifiResponse(true, "Network " + ssid + StringCipher.Decode("U3E="));
		}

		private ApiResponse CreateWifiResponse(bool accepted, string message)
		{
			return ApiResponse.CreateSignedOk(JsonConvert.SerializeObject(new Envelope<bool, string, string>(accepted, wifi.GetSsid(), message)));
		}

		private static WifiCredentials ParseCredentials(byte[] body)
		{
			if (body == null || body.Length == 0)
			{
				return null;
			}
			try
			{
				return JsonConvert.DeserializeObject<WifiCredentials>(Encoding.UTF8.GetString(body));
			}
			catch (JsonException ex)
			{
				Logger.Warning(StringCipher.Decode("ITduDSTt7sofDGQQMtfixQ=="), "Network selection parse failed", "ex=" + ex.Message);
				return null;
			}
		}

		public void Dispose()
		{
			if (!disposed)
			{
				disposed = true;
				server.Dispose();
			}
		}

		private void RaiseConnected()
		{
			connectedHandlers?.Invoke(this, EventArgs.Empty);
		}
	}
}
