/*
 * Builds the application's dependency-injection container from objects the caller has already
 * created (paths, settings, vault, updater, licence keys and licence-service address) plus every
 * service, window and view model type. Everything is a singleton shared for the life of the
 * provider, except the screen view models at the end, which are transient. Services that need
 * constructor arguments the container cannot supply are built in factory lambdas that capture the
 * method parameters. The caller owns the returned provider, and singletons are only created when
 * they are first resolved.
 */
using Gewerbe.App.Oberflaeche;
using Gewerbe.Core.Aktualisierung;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Dienstcontainer: hier werden Dienste, Fenster und ViewModels verdrahtet.</summary>
public static class DienstKonfiguration
{
    public static ServiceProvider Erzeuge(Datenpfade pfade, AppEinstellungen einstellungen,
        Tresor tresor, UpdateDienst update, IReadOnlyList<string> lizenzSchluessel, string lizenzDienst)
    {
        var dienste = new ServiceCollection();

        // The same Datenpfade instance is registered twice, so asking for the class or for
        // IDatenpfade returns one shared object.
        dienste.AddSingleton(pfade);
        dienste.AddSingleton<IDatenpfade>(pfade);
        dienste.AddSingleton(einstellungen);
        dienste.AddSingleton(tresor);
        dienste.AddSingleton(update);
        dienste.AddSingleton<IUhr, SystemUhr>();
        // Schreibschutz is a singleton so LizenzService and anything else resolving it see one
        // shared protection state.
        dienste.AddSingleton<Schreibschutz>();
        dienste.AddSingleton<NurLesenSchutz>();

        // The factory itself is a singleton, and every context it makes is configured with the
        // database file and the vault's password. Each context also gets the one shared
        // NurLesenSchutz instance as an interceptor, so that guard applies to all database access
        // through the factory.
        dienste.AddDbContextFactory<GewerbeDbContext>(
            (sp, o) => Datenbank.Konfiguriere(o, pfade.Datenbank, tresor.DatenbankPasswort)
                .AddInterceptors(sp.GetRequiredService<NurLesenSchutz>()),
            ServiceLifetime.Singleton);

        // LizenzService is built by hand because its licence keys and service address come from
        // the method parameters. The trial-start marker is passed only when the updater reports an
        // installation; otherwise the service gets null for it.
        dienste.AddSingleton(sp => new LizenzService(
            sp.GetRequiredService<IDbContextFactory<GewerbeDbContext>>(),
            sp.GetRequiredService<IUhr>(),
            sp.GetRequiredService<Schreibschutz>(),
            lizenzSchluessel,
            update.Installation is { } installation ? new Testbeginnmarke(installation.TestbeginnPfad) : null,
            Produkt.ServerSchluessel,
            new Lizenzabruf(lizenzDienst, Produkt.Version, null)));
        dienste.AddSingleton<Lizenzanzeige>();
        dienste.AddSingleton<Gewerbe.Core.Belege.Druck.IBelegPdfErzeuger, Gewerbe.Documents.BelegPdfErzeuger>();
        dienste.AddSingleton<ArchivService>();
        dienste.AddSingleton<ProfilService>();
        dienste.AddSingleton<KundenService>();
        dienste.AddSingleton<KatalogService>();
        dienste.AddSingleton<BelegService>();
        dienste.AddSingleton<DashboardService>();
        dienste.AddSingleton<AuditService>();
        // Built by hand with the captured paths and vault rather than resolved, so BackupService
        // receives exactly the instances passed into this method.
        dienste.AddSingleton(_ => new Gewerbe.Data.Infrastruktur.BackupService(pfade, tresor));
        dienste.AddSingleton<Gewerbe.Core.Finanzen.IERechnungLeser, Gewerbe.Documents.ERechnungLeser>();
        dienste.AddSingleton<Gewerbe.Core.Belege.IERechnungErzeuger, Gewerbe.Documents.ERechnungErzeuger>();
        dienste.AddSingleton<Gewerbe.Core.Finanzen.IBerichtPdfErzeuger, Gewerbe.Documents.BerichtPdfErzeuger>();
        dienste.AddSingleton<BuchungService>();
        dienste.AddSingleton<EuerService>();
        dienste.AddSingleton<ArbeitService>();
        dienste.AddSingleton<AnliegenService>();
        dienste.AddSingleton<TerminService>();
        dienste.AddSingleton<EingangService>();
        dienste.AddSingleton<FristenService>();
        dienste.AddSingleton<KalenderService>();
        dienste.AddSingleton<Gewerbe.Core.Finanzen.ITexterkennung, WindowsTexterkennung>();
        dienste.AddSingleton<MahnService>();
        dienste.AddSingleton<ISmtpVersand, SmtpVersand>();
        dienste.AddSingleton<VersandService>();
        dienste.AddSingleton<VorlagenService>();
        dienste.AddSingleton<BankService>();
        dienste.AddSingleton<UebernahmeService>();
        dienste.AddSingleton<Gewerbe.Core.Arbeit.ILeistungsnachweisPdf, Gewerbe.Documents.LeistungsnachweisPdfErzeuger>();
        dienste.AddSingleton<LeistungsnachweisService>();
        dienste.AddSingleton<FahrtenService>();
        dienste.AddSingleton<SucheService>();
        dienste.AddSingleton<Hilfeinhalte>();
        dienste.AddSingleton<GlobaleSuche>();
        dienste.AddSingleton<DatenschutzService>();
        dienste.AddSingleton<VerfahrensdokuService>();
        dienste.AddSingleton<EmailVersand>();
        dienste.AddSingleton<Diagnosebericht>();
        dienste.AddSingleton<Aktualisierung>();
        dienste.AddSingleton<ScanOrdnerWaechter>();
        dienste.AddSingleton<IDialogService, DialogService>();
        dienste.AddSingleton<Benachrichtigung>();
        dienste.AddSingleton<Navigation>();
        dienste.AddSingleton<Sicherungsanzeige>();
        dienste.AddSingleton<Gewerbe.App.Module.Belege.BelegAktionen>();
        dienste.AddSingleton<Gewerbe.App.Infrastruktur.Einrichtungsassistent>();
        dienste.AddSingleton<Gewerbe.App.Module.Termine.TerminAktionen>();

        // The main window and its view model are singletons, so resolving them again yields the
        // same window rather than a second one.
        dienste.AddSingleton<HauptViewModel>();
        dienste.AddSingleton<HauptFenster>();

        // Screen view models are transient: each resolve creates a fresh instance, so a screen
        // opened again does not keep state from the previous visit.
        dienste.AddTransient<Gewerbe.App.Module.Uebersicht.UebersichtViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Kunden.KundenListeViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Kunden.KundeDetailViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Kunden.KundenUebernahmeViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Belege.RechnungsUebernahmeViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Belege.AngeboteViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Belege.RechnungenViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Belege.AuftraegeViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Belege.BelegEditorViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Katalog.KatalogViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Ausgaben.AusgabenViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Euer.EuerViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Arbeit.ArbeitViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Fahrten.FahrtenViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Kundenanliegen.AnliegenViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Termine.TermineViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Mahnwesen.MahnwesenViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Vertraege.VertraegeViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Bank.BankViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Profil.ProfilViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Profil.EinrichtungViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Einstellungen.EinstellungenViewModel>();
        dienste.AddTransient<Gewerbe.App.Module.Hilfe.HilfeViewModel>();

        // Registration must be complete before this call, because services added to the collection
        // afterwards are not seen by the built provider.
        return dienste.BuildServiceProvider();
    }
}
