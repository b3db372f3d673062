/*
 * Three-value result enum; default(Mailergebnis) is Geoeffnet, its zero value.
 */
namespace Sendezentrale.App;

public enum Mailergebnis
{
    Geoeffnet,
    Abgebrochen,
    OhneAnhang
}
