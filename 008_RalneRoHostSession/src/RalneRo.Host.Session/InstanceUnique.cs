/*
 * Keeps one running instance per state directory: a global named mutex keyed by a hash of the
 * directory decides which process is first, and that process listens on a named pipe with the same
 * key. Later processes call ReveillerInstanceEnCours to send one byte, which the listener turns
 * into a wake or lounge callback. A signal that arrives before its callback is registered sets a
 * pending flag under _garde, and registration then runs the callback once.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalneRo.Host.Session;

public sealed class InstanceUnique : IDisposable
{
	/// <summary>
	/// Any byte read other than OctetSalon is handled as a wake.
	/// </summary>
	internal const byte OctetReveil = 1;

	internal const byte OctetSalon = 2;

	/// <summary>
	/// ASFW_ANY: lets any process bring a window to the foreground, so the first instance can raise
	/// itself when woken.
	/// </summary>
	private const int AsfwAny = -1;

	/// <summary>
	/// Used both as the client's connect timeout and as the listener's limit for reading the single
	/// byte.
	/// </summary>
	private static readonly TimeSpan DelaiReveil = TimeSpan.FromSeconds(2.0);

	private readonly Mutex? _verrou;

	private readonly string _nomTuyau;

	private readonly System.Threading.CancellationTokenSource _arret = new System.Threading.CancellationTokenSource();

	private readonly Lock _garde = new Lock();

	private Action? _surReveil;

	private bool _reveilEnAttente;

	private Action? _surDemandeSalon;

	private bool _salonEnAttente;

	public bool EstPremiere { get; }

	private InstanceUnique(Mutex? verrou, string nomTuyau, bool premiere)
	{
		_verrou = verrou;
		_nomTuyau = nomTuyau;
		EstPremiere = premiere;
	}

	[DllImport("user32.dll")]
	private static extern bool AllowSetForegroundWindow(int processId);

	/// <summary>
	/// If creating the mutex is refused, the process is treated as not first. A non-first process
	/// releases its handle at once, so only the first keeps the mutex and starts the listener,
	/// which is not awaited.
	/// </summary>
	public static InstanceUnique Acquerir(string dossierEtat, string suffixe = "")
	{
		string cle = Cle(dossierEtat) + suffixe;
		Mutex? verrou;
		bool premiere;
		try
		{
			verrou = new Mutex(initiallyOwned: false, "Global\\RalneRo.Instance." + cle, out premiere);
		}
		catch (UnauthorizedAccessException)
		{
			verrou = null;
			premiere = false;
		}
		if (!premiere)
		{
			verrou?.Dispose();
			verrou = null;
		}
		InstanceUnique instance = new InstanceUnique(verrou, "RalneRo.Instance." + cle, premiere);
		if (premiere)
		{
			instance.EcouterAsync(instance._arret.Token);
		}
		return instance;
	}

	internal static string Cle(string dossierEtat)
	{
		// Example: "C:\\Data\\" and "c:\\data" both normalise to "C:\\DATA" and give the same key;
		// the key is the first 16 hex characters (8 bytes) of the SHA-256 digest.
		string normalise = Path.GetFullPath(dossierEtat).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalise))).Substring(0, 16);
	}

	/// <summary>
	/// If a wake arrived before registration, the action runs here on the caller's thread, outside
	/// the lock.
	/// </summary>
	public void SurReveil(Action action)
	{
		bool enAttente;
		using (Lock.Scope scope = _garde.EnterScope())
		{
			_surReveil = action;
			enAttente = _reveilEnAttente;
			_reveilEnAttente = false;
		}
		if (enAttente)
		{
			action();
		}
	}

	public void SurDemandeSalon(Action action)
	{
		bool enAttente;
		using (Lock.Scope scope = _garde.EnterScope())
		{
			_surDemandeSalon = action;
			enAttente = _salonEnAttente;
			_salonEnAttente = false;
		}
		if (enAttente)
		{
			action();
		}
	}

	/// <summary>
	/// Client side: returns false when the first instance cannot be reached within two seconds or
	/// access is refused; other exceptions propagate.
	/// </summary>
	public bool ReveillerInstanceEnCours(bool salon = false)
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				AllowSetForegroundWindow(AsfwAny);
			}
		}
		catch (EntryPointNotFoundException)
		{
		}
		try
		{
			using NamedPipeClientStream tuyau = new NamedPipeClientStream(".", _nomTuyau, PipeDirection.Out);
			tuyau.Connect(DelaiReveil);
			tuyau.WriteByte(salon ? OctetSalon : OctetReveil);
			tuyau.Flush();
			return true;
		}
		catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
		{
			return false;
		}
	}

	/// <summary>
	/// Creates one single-client pipe per loop, waits for a connection, reads one byte within two
	/// seconds and dispatches it. A connection that sends nothing is simply closed before the next
	/// pipe is created.
	/// </summary>
	private async Task EcouterAsync(System.Threading.CancellationToken ct)
	{
		PipeSecurity? securite = (OperatingSystem.IsWindows() ? ConstruireSecurite() : null);
		while (!ct.IsCancellationRequested)
		{
			try
			{
				NamedPipeServerStream tuyau = (OperatingSystem.IsWindows() ? NamedPipeServerStreamAcl.Create(_nomTuyau, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, securite, HandleInheritability.None) : new NamedPipeServerStream(_nomTuyau, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
				try
				{
					await tuyau.WaitForConnectionAsync(ct);
					byte[] octet = new byte[1];
					using System.Threading.CancellationTokenSource delai = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
					delai.CancelAfter(DelaiReveil);
					if (await tuyau.ReadAsync(octet, delai.Token) == 1)
					{
						if (octet[0] == OctetSalon)
						{
							DemanderSalon();
						}
						else
						{
							Reveiller();
						}
					}
				}
				finally
				{
					if (tuyau != null)
					{
						await tuyau.DisposeAsync();
					}
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// Only cancellation through the instance token ends the loop.
				break;
			}
			catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is UnauthorizedAccessException)
			{
				try
				{
					// Covers I/O errors, refused access and a read timeout from the linked token;
					// it waits 200 ms before creating the next pipe.
					await Task.Delay(200, ct);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}
	}

	private void DemanderSalon()
	{
		Action? action;
		using (Lock.Scope scope = _garde.EnterScope())
		{
			action = _surDemandeSalon;
			// With no callback registered, the request is remembered for SurDemandeSalon; the
			// callback runs outside the lock.
			_salonEnAttente = action == null;
		}
		action?.Invoke();
	}

	private void Reveiller()
	{
		Action? action;
		using (Lock.Scope scope = _garde.EnterScope())
		{
			action = _surReveil;
			// Same pending logic for wake requests, consumed later by SurReveil.
			_reveilEnAttente = action == null;
		}
		action?.Invoke();
	}

	[SupportedOSPlatform("windows")]
	internal static PipeSecurity ConstruireSecurite()
	{
		PipeSecurity securite = new PipeSecurity();
		// SYSTEM and the current user get full control; interactive users may read and write,
		// which lets other processes in the desktop session send the wake byte.
		securite.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
		using (WindowsIdentity courant = WindowsIdentity.GetCurrent())
		{
			securite.AddAccessRule(new PipeAccessRule(courant.User, PipeAccessRights.FullControl, AccessControlType.Allow));
		}
		securite.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
		return securite;
	}

	public void Dispose()
	{
		// Cancels the listener loop and releases the mutex, which lets a later process become
		// first.
		_arret.Cancel();
		_verrou?.Dispose();
	}
}
