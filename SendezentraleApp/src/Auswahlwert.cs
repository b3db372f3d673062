using System.Windows.Controls;

namespace Sendezentrale.App;

/// <summary><c>box.Wert</c>: der gewählte Wert einer Auswahl aus <see cref="Planformular.Auswahl"/>.</summary>
internal static class Auswahlwert
{
    extension(ComboBox box)
    {
        public string Wert => Planformular.Wert(box);
    }
}
