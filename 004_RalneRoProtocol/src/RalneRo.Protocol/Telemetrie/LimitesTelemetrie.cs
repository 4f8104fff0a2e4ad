/*
 * Size caps and interval bounds in seconds for telemetry, plus a helper that clamps a requested
 * interval.
 */
namespace RalneRo.Protocol.Telemetrie;

public static class LimitesTelemetrie
{
	public const int DisquesMax = 32;
	public const int ReseauxMax = 32;
	public const int AdressesMax = 16;
	public const int JournalMax = 32 * 1024;
	public const int CorpsMax = 256 * 1024;
	public const int IntervalleDefaut = 60;
	public const int IntervalleMin = 30;
	public const int IntervalleMax = 3600;

	/// <summary>
	/// Zero or negative gives the 60-second default, 10 becomes 30, and 7200 becomes 3600.
	/// </summary>
	public static int BornerIntervalle(int secondes)
		=> secondes <= 0 ? IntervalleDefaut : Math.Clamp(secondes, IntervalleMin, IntervalleMax);
}
