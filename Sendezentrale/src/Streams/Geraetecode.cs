namespace Sendezentrale.Streams;

/// <summary>
/// Was der Dienst bei der Anmeldung über einen Gerätecode liefert (OAuth-Geräteablauf): der Code
/// fürs Abholen der Zugangsdaten, der Code, den man im Browser einträgt, die Adresse dafür, wie oft
/// nachgefragt werden darf und wie lange der Code gilt.
/// </summary>
public sealed record Geraetecode(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    int IntervalSekunden,
    int GueltigSekunden);
