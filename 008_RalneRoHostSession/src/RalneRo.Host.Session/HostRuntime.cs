/*
 * Builds and owns a streaming host: a persisted identity and state store, a streaming engine and,
 * on a primary agent, telemetry, a discovery responder and a local rendezvous server. Each
 * Definir* setter writes its field through Identite.Modifier and then pushes the same value to the
 * live engine or service, so stored and running settings move together. The parameterless
 * constructor also starts a five-second timer that watches the store's last write time, reloads
 * the state when it changes and reapplies it, so edits not made through these setters still reach
 * the engine.
 */
using RalneRo.Host.Session.Attache;
using RalneRo.Host.Session.Diagnostic;
using RalneRo.Host.Session.Identity;
using RalneRo.Host.Session.Input;
using RalneRo.Host.Session.Streaming;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace RalneRo.Host.Session;

public sealed class HostRuntime : IDisposable
{
	/// <summary>
	/// Created only by the private composition constructor, and only when RoleAgent.EstSecondaire
	/// is false; otherwise null, which is why every use below goes through ?.
	/// </summary>
	private readonly Local.ServeurLocal? _rendezVous;

	private readonly Decouverte.RepondeurDecouverte? _decouverte;

	private readonly Telemetrie.EnvoiTelemetrie? _telemetrie;

	private readonly AttacheRelais? _attache;

	/// <summary>
	/// Assigned only by the parameterless constructor; the other constructors leave it null, so
	/// Dispose reaches it through ?.
	/// </summary>
	private readonly Timer _suiviEtat;

	public HostIdentity Identite { get; }

	public StreamingEngine Moteur { get; }

	public EtatStreaming Etat => Moteur.EtatCourant;

	/// <summary>
	/// Subscriptions are forwarded straight to the engine, so handlers are raised by the engine and
	/// no copy of them is held here.
	/// </summary>
	public event Action<EtatStreaming> EtatChange
	{
		add
		{
			Moteur.EtatChange += value;
		}
		remove
		{
			Moteur.EtatChange -= value;
		}
	}

	/// <summary>
	/// Chain order: ComposerParDefaut runs first, then the private tuple constructor, which chains
	/// to the public one to create Identite and Moteur before adding services; the timer is created
	/// last and first fires after five seconds.
	/// </summary>
	public HostRuntime()
		: this(ComposerParDefaut())
	{
		_suiviEtat = new Timer(delegate
		{
			SuivreEtat();
		}, null, TimeSpan.FromSeconds(5.0), TimeSpan.FromSeconds(5.0));
	}

	/// <summary>
	/// Resolves the state directory once and shares it and a single file logger between the relay
	/// attachment and the streaming options. The same AttacheRelais instance serves as relay
	/// resolution and session relay and is returned so the runtime can dispose it. Cursor delegates
	/// are picked per platform: CurseurWindows on Windows, CurseurX11 on Linux, null elsewhere.
	/// </summary>
	private static (HostStateStore, StreamingOptions, AttacheRelais) ComposerParDefaut()
	{
		string dossier = HostStateDirectories.Resoudre();
		Microsoft.Extensions.Logging.ILogger journal = JournalFichier.OuvrirParDefaut(Microsoft.Extensions.Logging.LogLevel.Information);
		AttacheRelais attache = new AttacheRelais(new OptionsAttacheRelais
		{
			DossierEtat = dossier,
			SessionSecondaire = RoleAgent.SessionSecondaire,
			Logger = journal
		});
		return (new HostStateStore(dossier), new StreamingOptions
		{
			Logger = journal,
			SessionWindows = RoleAgent.SessionSecondaire,
			FournisseurSessions = (OperatingSystem.IsWindows() ? new Func<IReadOnlyList<RalneRo.Protocol.SessionBureau>>(Bureau.SessionsWindows.Rejoignables) : null),
			LecteurCurseur = ((!OperatingSystem.IsWindows()) ? (OperatingSystem.IsLinux() ? new Func<bool?>(Linux.CurseurX11.EstVisible) : null) : new Func<bool?>(Input.CurseurWindows.EstVisible)),
			DescriptionCurseur = (OperatingSystem.IsWindows() ? DescriptionCurseurWindows() : (OperatingSystem.IsLinux() ? DescriptionCurseurLinux() : null)),
			LecteurFormeCurseur = ((!OperatingSystem.IsWindows()) ? (OperatingSystem.IsLinux() ? new Func<RalneRo.Protocol.FormeCurseur?>(Linux.CurseurX11.LireForme) : null) : new Func<RalneRo.Protocol.FormeCurseur?>(Input.CurseurWindows.LireForme)),
			ResolutionRelais = attache,
			RelaisSession = attache
		}, attache);
	}

	/// <summary>
	/// Only called after OperatingSystem.IsWindows() succeeds, so the Windows-only member is read
	/// inside a method carrying the matching platform attribute.
	/// </summary>
	[SupportedOSPlatform("windows")]
	private static Func<string?> DescriptionCurseurWindows()
	{
		return () => Input.CurseurWindows.DerniereLecture;
	}

	[SupportedOSPlatform("linux")]
	private static Func<string?> DescriptionCurseurLinux()
	{
		return () => Linux.CurseurX11.DerniereLecture;
	}

	/// <summary>
	/// After the chained constructor has built Identite and Moteur, a secondary agent returns early
	/// and gets no telemetry, discovery or rendezvous service.
	/// </summary>
	private HostRuntime((HostStateStore stockage, StreamingOptions options, AttacheRelais? attache) composition)
		: this(composition.stockage, composition.options)
	{
		_attache = composition.attache;
		if (RoleAgent.EstSecondaire)
		{
			return;
		}
		// The state lambda is evaluated by the sender each time it needs it, so it reports the
		// engine's current channels and connection state rather than a snapshot taken here.
		_telemetrie = new Telemetrie.EnvoiTelemetrie(Identite, composition.options.Logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, () => new Telemetrie.EtatPourTelemetrie(Moteur.CanauxEtablis, Moteur.EtatCourant.Etat == EtatConnexion.Connecte));
		_decouverte = new Decouverte.RepondeurDecouverte(() => new RalneRo.Protocol.Decouverte.ReponseDecouverte(Identite.MachineId, Identite.Etat.MachineName, composition.options.Os, composition.options.Version, 0), composition.options.Logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
		// Initial enabled state comes from the persisted settings; later changes arrive through
		// DefinirDecouverteLocale or SuivreEtat.
		_decouverte.Definir(Identite.Etat.DecouverteLocale);
		_rendezVous = new Local.ServeurLocal(() => new RalneRo.Protocol.Decouverte.PosteLocalInfo(Identite.MachineId, Identite.Etat.MachineName, composition.options.Os, composition.options.Version), composition.options.Logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
		_rendezVous.Definir(Identite.Etat.AccesLocal);
		// Hands the rendezvous server to the engine, which otherwise has none set by this class.
		Moteur.RendezVousLocal = _rendezVous;
	}

	/// <summary>
	/// Starts at DateTime.MinValue so the first tick that sees any real write time triggers a
	/// reload.
	/// </summary>
	private DateTime _derniereEcritureVue = DateTime.MinValue;

	/// <summary>
	/// Timer callback: if the store's write time is unchanged it stops there; otherwise it reloads
	/// and reapplies the settings. Boolean settings are re-pushed every time, while the cover-art
	/// refresh, encoder change and engine restart happen only when the relevant field differs
	/// between the old and new state.
	/// </summary>
	private void SuivreEtat()
	{
		try
		{
			DateTime écriture = Identite.Magasin.DerniereEcritureUtc();
			if (écriture == _derniereEcritureVue)
			{
				return;
			}
			// Recorded before reloading, so if reloading or applying throws (the catch below
			// swallows it), the same write is not retried on later ticks.
			_derniereEcritureVue = écriture;
			HostState? ancien = Identite.Recharger();
			// A null previous state from Recharger means there is nothing to compare, so no
			// setting is pushed.
			if (ancien == null)
			{
				return;
			}
			HostState état = Identite.Etat;
			Moteur.DefinirPressePapiers(état.PressePapiers);
			Moteur.DefinirTunnels(état.Tunnels);
			Moteur.DefinirModeSalon(état.ModeSalon);
			Moteur.DefinirResolutionAssortie(état.SalonResolutionAssortie);
			if (ancien.CleSteamGridDbDpapi != état.CleSteamGridDbDpapi)
			{
				Moteur.SourcesJaquettesChangees();
			}
			Moteur.DefinirTransfertFichiers(état.TransfertFichiers);
			Moteur.DefinirConnexionDirecte(état.ConnexionDirecte);
			Moteur.DefinirChiffrementVideoDirecte(état.ChiffrerVideoDirecte);
			_decouverte?.Definir(état.DecouverteLocale);
			_rendezVous?.Definir(état.AccesLocal);
			Moteur.DefinirManette(état.Manette);
			Moteur.DefinirMicro(état.Micro);
			Moteur.DefinirPartageSon(état.PartageSon);
			Moteur.DefinirSortieMicro(état.SortieMicro);
			if (ancien.EncodeurVideo != état.EncodeurVideo)
			{
				Moteur.ChangerEncodeurVideo();
			}
			// Compares resolved relay addresses rather than raw values, so two stored values that
			// resolve to the same server cause no restart; a machine name change alone also
			// restarts.
			if (RalneRo.Protocol.ServeurRelais.Resoudre(ancien.ServeurUrl) != RalneRo.Protocol.ServeurRelais.Resoudre(état.ServeurUrl) || ancien.MachineName != état.MachineName)
			{
				Moteur.Redemarrer();
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Throws on a null store; null options fall back to defaults. No background services or timer
	/// are created here.
	/// </summary>
	public HostRuntime(HostStateStore magasin, StreamingOptions options)
	{
		ArgumentNullException.ThrowIfNull(magasin, "magasin");
		Identite = new HostIdentity(magasin);
		Moteur = new StreamingEngine(Identite, options ?? new StreamingOptions());
	}

	public void Demarrer()
	{
		Moteur.Start();
	}

	public void Arreter()
	{
		Moteur.Stop();
	}

	/// <summary>
	/// Example: calling with the same server and only reduireBarreSysteme changed resolves both
	/// addresses to the same server, so the state is saved without restarting the engine.
	/// </summary>
	public void AppliquerConfiguration(string? serveurUrl, bool reduireBarreSysteme)
	{
		HostState avant = Identite.Etat;
		HostState apres = Identite.Modifier((HostState e) => e with
		{
			ServeurUrl = RalneRo.Protocol.ServeurRelais.Personnalise(serveurUrl),
			ReduireBarreSysteme = reduireBarreSysteme
		});
		if (RalneRo.Protocol.ServeurRelais.Resoudre(avant.ServeurUrl) != RalneRo.Protocol.ServeurRelais.Resoudre(apres.ServeurUrl))
		{
			Moteur.Redemarrer();
		}
	}

	/// <summary>
	/// The comparison uses the normalised value, so a preference that normalises to the stored
	/// encoder saves without changing the live encoder.
	/// </summary>
	public void DefinirEncodeurVideo(string? preference)
	{
		string normalise = RalneRo.Media.EncodeurH264.NormaliserPreference(preference);
		bool changement = normalise != Identite.Etat.EncodeurVideo;
		Identite.Modifier((HostState e) => e with
		{
			EncodeurVideo = normalise
		});
		if (changement)
		{
			Moteur.ChangerEncodeurVideo();
		}
	}

	/// <summary>
	/// Persist first, then apply live; the same pattern holds for the boolean setters below.
	/// </summary>
	public void DefinirPressePapiers(bool partage)
	{
		Identite.Modifier((HostState e) => e with
		{
			PressePapiers = partage
		});
		Moteur.DefinirPressePapiers(partage);
	}

	public void DefinirTransfertFichiers(bool autorise)
	{
		Identite.Modifier((HostState e) => e with
		{
			TransfertFichiers = autorise
		});
		Moteur.DefinirTransfertFichiers(autorise);
	}

	public void DefinirTunnels(bool autorises)
	{
		Identite.Modifier((HostState e) => e with
		{
			Tunnels = autorises
		});
		Moteur.DefinirTunnels(autorises);
	}

	public void DefinirModeSalon(bool actif)
	{
		Identite.Modifier((HostState e) => e with
		{
			ModeSalon = actif
		});
		Moteur.DefinirModeSalon(actif);
	}

	public void DefinirResolutionAssortie(bool actif)
	{
		Identite.Modifier((HostState e) => e with
		{
			SalonResolutionAssortie = actif
		});
		Moteur.DefinirResolutionAssortie(actif);
	}

	/// <summary>
	/// Refreshes cover sources on every call, whereas the polling path refreshes only when the
	/// stored key differs.
	/// </summary>
	public void DefinirCleSteamGridDb(string? cle)
	{
		Identite.DefinirCleSteamGridDb(cle);
		Moteur.SourcesJaquettesChangees();
	}

	public void DefinirConnexionDirecte(bool autorisee)
	{
		Identite.Modifier((HostState e) => e with
		{
			ConnexionDirecte = autorisee
		});
		Moteur.DefinirConnexionDirecte(autorisee);
	}

	/// <summary>
	/// Only the discovery responder is told; on a secondary agent it is null, so the value is only
	/// persisted.
	/// </summary>
	public void DefinirDecouverteLocale(bool active)
	{
		Identite.Modifier((HostState e) => e with
		{
			DecouverteLocale = active
		});
		_decouverte?.Definir(active);
	}

	public void DefinirAccesLocal(bool actif)
	{
		Identite.Modifier((HostState e) => e with
		{
			AccesLocal = actif
		});
		_rendezVous?.Definir(actif);
	}

	public void DefinirChiffrementVideoDirecte(bool chiffrer)
	{
		Identite.Modifier((HostState e) => e with
		{
			ChiffrerVideoDirecte = chiffrer
		});
		Moteur.DefinirChiffrementVideoDirecte(chiffrer);
	}

	public void DefinirManette(bool autorisee)
	{
		Identite.Modifier((HostState e) => e with
		{
			Manette = autorisee
		});
		Moteur.DefinirManette(autorisee);
	}

	public void DefinirMicro(bool autorise)
	{
		Identite.Modifier((HostState e) => e with
		{
			Micro = autorise
		});
		Moteur.DefinirMicro(autorise);
	}

	public void DefinirSortieMicro(string? sortie)
	{
		// Blank or whitespace input is stored as null, so the engine and the polling path both see
		// null rather than an empty name.
		sortie = (string.IsNullOrWhiteSpace(sortie) ? null : sortie);
		Identite.Modifier((HostState e) => e with
		{
			SortieMicro = sortie
		});
		Moteur.DefinirSortieMicro(sortie);
	}

	public void DefinirPartageSon(bool autorise)
	{
		Identite.Modifier((HostState e) => e with
		{
			PartageSon = autorise
		});
		Moteur.DefinirPartageSon(autorise);
	}

	/// <summary>
	/// Persisted only; no live component is notified here or in SuivreEtat.
	/// </summary>
	public void DefinirOptimisationGpu(bool active)
	{
		Identite.Modifier((HostState e) => e with
		{
			OptimisationGpu = active
		});
	}

	/// <summary>
	/// Enabling, or changing the journal flag while enabled, wakes the sender; disabling from
	/// enabled runs OublierAsync on the thread pool without waiting for it, and the call returns
	/// immediately.
	/// </summary>
	public void DefinirTelemetrie(bool active, bool joindreJournal)
	{
		HostState avant = Identite.Etat;
		Identite.Modifier((HostState e) => e with
		{
			Telemetrie = active,
			TelemetrieJournal = joindreJournal
		});
		if (active)
		{
			if (!avant.Telemetrie || joindreJournal != avant.TelemetrieJournal)
			{
				ReveillerTelemetrie();
			}
		}
		else if (avant.Telemetrie)
		{
			Task.Run(() => Telemetrie.EnvoiTelemetrie.OublierAsync(Identite, CancellationToken.None));
		}
	}

	/// <summary>
	/// No-op on a secondary agent, where no sender exists.
	/// </summary>
	public void ReveillerTelemetrie()
	{
		_telemetrie?.Reveiller();
	}

	public void DefinirMajAuto(bool active)
	{
		Identite.Modifier((HostState e) => e with
		{
			MajAuto = active
		});
	}

	/// <summary>
	/// The timer is stopped first so no poll touches the engine or services while they are being
	/// disposed; the identity goes last because the lambdas held by the services read it.
	/// </summary>
	public void Dispose()
	{
		_suiviEtat?.Dispose();
		_telemetrie?.Dispose();
		_decouverte?.Dispose();
		_rendezVous?.Dispose();
		Moteur.Dispose();
		_attache?.Dispose();
		Identite.Dispose();
	}
}
