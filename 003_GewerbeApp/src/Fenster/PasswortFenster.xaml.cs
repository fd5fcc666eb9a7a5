/*
 * Unlocks the store from a modal dialog: Enter in the password box and the button both run one
 * unlock handler, which works in password mode until the forgot link switches a shared flag to
 * recovery mode. In recovery mode the two new passwords must match before the recovery key is
 * tried, and the password is changed only after that key has unlocked. Vault calls run on Task.Run
 * while the window is disabled and shows progress, and setting DialogResult to true ends the
 * dialog with success.
 */
using System.Threading.Tasks;
using System.Windows;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Das kleine Fenster, mit dem der gesperrte Datenspeicher geöffnet wird, per Passwort oder per Wiederherstellungsschlüssel.
/// Es greift nur auf Tresor, Sperre und Gewerbe.Core zu, nie auf Datenbank oder Seitenmodell.
/// </summary>
public partial class PasswortFenster : Window
{
	private readonly Tresor _tresor;
	private readonly Schliesssperre _sperre;

	/// <summary>
	/// Solange der Wiederherstellungsbereich sichtbar ist.
	/// </summary>
	private bool _wiederherstellen;

	public PasswortFenster(Tresor tresor, string? hinweis = null)
	{
		InitializeComponent();
		_sperre = new Schliesssperre(this);
		_tresor = tresor;
		if (hinweis is not null) Hinweis.Text = hinweis;
		// Focus is set on Loaded because the box cannot take focus before the window is shown.
		Loaded += (_, _) => Passwort.Focus();
	}

	private void Passwort_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		if (e.Key == System.Windows.Input.Key.Enter) Entsperren_Click(sender, e);
	}

	private void Vergessen_Click(object sender, RoutedEventArgs e)
	{
		// Nothing resets this flag, so the window stays in recovery mode from here on.
		_wiederherstellen = true;
		PasswortBereich.Visibility = Visibility.Collapsed;
		WiederherstellungBereich.Visibility = Visibility.Visible;
		EntsperrenKnopf.Content = "Entsperren und Passwort setzen";
		Fehlertext.Visibility = Visibility.Collapsed;
		Wiederherstellung.Focus();
	}

	private async void Entsperren_Click(object sender, RoutedEventArgs e)
	{
		Fehlertext.Visibility = Visibility.Collapsed;
		// Disabling the window stops a second click or Enter while a vault call is pending; the
		// finally block re-enables it on every exit, including the early returns.
		IsEnabled = false;
		Fortschritt.Visibility = Visibility.Visible;
		using var sperre = _sperre.Sperren();
		try
		{
			if (!_wiederherstellen)
			{
				// Read on the UI thread first, because WPF controls may not be touched from the
				// Task.Run worker.
				var pw = Passwort.Password;
				if (await Task.Run(() => _tresor.Entsperren(pw)))
				{
					DialogResult = true;
					return;
				}
				Log.Warning("Entsperren mit falschem Passwort");
				Fehler("Das Passwort ist falsch.");
				Passwort.Clear();
				return;
			}

			var schluessel = Wiederherstellung.Text;
			var neu = NeuesPasswort.Password;
			// A mismatch stops before any vault work, and the catch below shows its message
			// inline.
			if (neu != NeuesPasswort2.Password) throw new GeschaeftsregelException("Die beiden neuen Passwörter stimmen nicht überein.");
			Tresor.PruefePasswort(neu);
			if (!await Task.Run(() => _tresor.EntsperrenMitWiederherstellung(schluessel)))
			{
				Fehler("Der Wiederherstellungsschlüssel ist falsch.");
				return;
			}
			// The same key that just unlocked the store is passed again to set the new password.
			await Task.Run(() => _tresor.PasswortAendern(schluessel, neu));
			Log.Information("Mit Wiederherstellungsschlüssel entsperrt, neues Passwort gesetzt");
			MessageBox.Show(this,
				"Das neue Passwort ist gesetzt. Ihr Wiederherstellungsschlüssel bleibt gültig.\n\n" +
				"Könnte jemand anderes den Wiederherstellungsschlüssel kennen, erzeugen Sie unter " +
				"„Einstellungen → Passwort & Verschlüsselung → Schlüssel erneuern“ einen neuen.",
				"Josta", MessageBoxButton.OK, MessageBoxImage.Information);
			DialogResult = true;
		}
		catch (GeschaeftsregelException ex)
		{
			// The entered values are kept, so the user can correct them and try again.
			Fehler(ex.Message);
		}
		finally
		{
			IsEnabled = true;
			Fortschritt.Visibility = Visibility.Collapsed;
		}
	}

	private void Fehler(string text)
	{
		Fehlertext.Text = text;
		Fehlertext.Visibility = Visibility.Visible;
	}
}
