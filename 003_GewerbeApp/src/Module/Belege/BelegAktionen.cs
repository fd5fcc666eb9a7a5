/*
 * Starts document workflows by navigating to view models. Without a given customer, NeuAsync loads
 * the customer list. If the list is empty, it offers to open a new customer form; otherwise it
 * asks the user to pick a customer under a title that matches the document type. It then creates a
 * draft through the document service and opens it in the editor via OeffnenAsync. Cancelling the
 * choice, or having no customers, ends without creating a document.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Kunden;
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Belege;

/// <summary>Wiederverwendbare Startvorgänge für Belege.</summary>
public sealed class BelegAktionen(
    Navigation navigation,
    IDialogService dialoge,
    KundenService kunden,
    BelegService belege)
{
    /// <summary>Legt einen neuen Beleg an (ohne Kunde: Auswahl; ohne Kunden: Weg zu Kunden).</summary>
    public async Task NeuAsync(BelegTyp typ, Guid? kundeId = null)
    {
        if (kundeId is null)
        {
            var eintraege = await kunden.ListeAsync();
            if (eintraege.Count == 0)
            {
                if (dialoge.Bestaetigen("Noch keine Kunden", "Bitte legen Sie zuerst einen Kunden an.",
                    "Kunden anlegen"))
                {
                    await navigation.GeheZuAsync<KundeDetailViewModel>(vm => vm.NeuAsync());
                }

                return;
            }

            // Any type other than quote or order confirmation gets the invoice title.
            var meldung = typ switch
            {
                BelegTyp.Angebot => "Neues Angebot für …",
                BelegTyp.Auftragsbestaetigung => "Neue Auftragsbestätigung für …",
                _ => "Neue Rechnung für …",
            };
            // A null result means the user cancelled, so no draft is created.
            kundeId = dialoge.KundeWaehlen(eintraege, meldung);
            if (kundeId is null)
            {
                return;
            }
        }

        var id = await belege.NeuerEntwurfAsync(typ, kundeId.Value);
        await OeffnenAsync(id);
    }

    /// <summary>Öffnet einen bestehenden Beleg im Bearbeiter.</summary>
    public Task OeffnenAsync(Guid belegId) =>
        navigation.GeheZuAsync<BelegEditorViewModel>(vm => vm.LadeAsync(belegId));

    /// <summary>Öffnet den Assistenten zum Übernehmen von Rechnungen.</summary>
    public Task RechnungenUebernehmenAsync() => navigation.GeheZuAsync<RechnungsUebernahmeViewModel>();
}
