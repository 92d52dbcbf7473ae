using System.Globalization;
using System.Text.Json;
namespace VideoPhonePeer.Services;

/// <summary>How long the free week lasts, and the record of when it began.</summary>
public sealed class TrialPeriod
{
	public const int Days = 7;

	string _path = "";
	Func<DateTime> _now = () => DateTime.Now;

	/// <summary>The day the trial began, as yyyy-MM-dd, or null before it has.</summary>
	public string? FirstDay { get; set; }

	/// <summary>
	/// The days left, today counting and seven to a trial, zero once the last
	/// one has passed.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public int DaysLeft
		=> FirstDay is null ? Days : Math.Clamp((int)(Days - (Today() - ParseFirstDay()).TotalDays), 0, Days);

	/// <summary>
	/// DaysLeft is 7 on the first day and 5 two days later. It reaches 0 seven days after FirstDay,
	/// and a FirstDay later than today is clamped to 7.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool Over => DaysLeft == 0;

	/// <summary>The last day of the trial.</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public DateTime LastDay => (FirstDay is null ? Today() : ParseFirstDay()).AddDays(Days - 1);

	public static TrialPeriod Load(string folder, Func<DateTime>? now = null)
	{
		var path = Path.Combine(folder, "trial.json");
		TrialPeriod trial;
		try
		{
			// A missing, unreadable or corrupt file starts a fresh trial.
			trial = JsonSerializer.Deserialize<TrialPeriod>(File.ReadAllText(path)) ?? new TrialPeriod();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			trial = new TrialPeriod();
		}
		// The path and clock are not in the JSON, so they are set after reading.
		trial._path = path;
		trial._now = now ?? trial._now;
		// A malformed day is dropped so that ParseExact in DaysLeft and LastDay cannot throw.
		if (trial.FirstDay is not null && !IsDay(trial.FirstDay))
			trial.FirstDay = null;
		return trial;
	}

	/// <summary>Starts the clock, unless it already started on or before today.</summary>
	public void Start()
	{
		// A FirstDay later than today is replaced with today.
		if (FirstDay is not null && ParseFirstDay() <= Today()) return;
		FirstDay = Today().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		// Save failures are ignored, and the trial still holds in memory for this run.
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllText(_path, JsonSerializer.Serialize(this));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
		}
	}

	DateTime Today() => _now().Date;

	DateTime ParseFirstDay() => DateTime.ParseExact(FirstDay!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

	static bool IsDay(string text)
		=> DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
