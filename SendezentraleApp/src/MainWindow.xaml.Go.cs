using System.Windows;
using Sendezentrale.Einrichtung;
using Sendezentrale.Sprachen;
using Sendezentrale.Streams;

namespace Sendezentrale.App;

/// <summary>
/// Einen Stream aus der Liste neu ansetzen.
/// </summary>
public partial class MainWindow
{
	/// <summary>Der Knopf «⟳ Neu ansetzen»: setzt den in der Liste gewählten Stream neu an.</summary>
	private async void StreamNeuAnsetzen_Click(Object sender, RoutedEventArgs e)
	{
		Streamtermin? termin = GewaehlterStream;

		// Without a selection there is only a message; nothing is set up again.
		if (termin == null)
		{
			Melden("Erst einen Stream in der Liste auswählen.");

			return;
		}

		await NeuAnsetzenAsync(termin);
	}
}
