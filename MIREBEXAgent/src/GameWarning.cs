namespace MIREBEX.Agent;

// A warning shown with a title, an intro, one line per item and an outro.
internal sealed record GameWarning(string Title, string Intro, List<GameWarningLine> Lines, string Outro);
internal sealed record GameWarningLine(string State, string Name, string Detail, string Fix);

// Signals read from this machine. A null flag means it could not be determined.
internal sealed record AttestationSignals(int WindowsBuild, bool? Uefi, bool? SecureBoot, bool? Gpt, TpmReading Tpm);
internal sealed record TpmReading(bool Present, string Version, string Maker, string Firmware);
