using System;
using System.Globalization;

namespace TimeLinkLauncher.Core;

/// <summary>
/// How long things take, written for a relative: "about an hour and a half", not a countdown.
/// </summary>
public static class Durations {

	/// <summary>A length, in hours, minutes and seconds.</summary>
	public static string Clock(TimeSpan t) {
		// Negative spans clamp to 0 before rounding, so the clock never shows a minus sign; 59.6 s
		// rounds to 60 and reads "1:00".
		long seconds = (long) Math.Round(Math.Max(0.0, t.TotalSeconds));
		// Under an hour there is no hour field: 3599 s is "59:59", 3600 s is "1:00:00".
		return seconds < 3600
			? Invariant($"{seconds / 60}:{seconds % 60:00}")
			: Invariant($"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}");
	}

#pragma warning disable RS0030
	/// <summary>
	/// Formatting is pinned to the invariant culture so separators never follow the user's locale.
	/// </summary>
	static string Invariant(FormattableString f) =>
		FormattableString.Invariant(f);
#pragma warning restore RS0030

	/// <summary>How long until something is done, in minutes and hours, rounded so it doesn't seem exact.</summary>
	public static string About(double seconds) {
		if (seconds < 60) return Tr.T("Under a minute");
		// Rounds to the nearest minute, so 89 s reads "About 1 min" and 3570 s reads "About 1 h"
		// (60 minutes), not "About 60 min".
		long minutes = (long) Math.Round(seconds / 60.0);
		if (minutes < 60) return Tr.F("About {0} min", minutes);
		return minutes % 60 == 0
			? Tr.F("About {0} h", minutes / 60)
			: Tr.F("About {0} h {1} min", minutes / 60, minutes % 60);
	}

	/// <summary>How long a past thing took, rounded; a trail of runs reads as a rough average.</summary>
	public static string Roughly(double seconds) =>
		Tr.F("~{0} min", Math.Max(1L, (long) Math.Round(seconds / 60.0)));

	/// <summary>
	/// The names are only marked for translation here; Date translates them when it reads them.
	/// </summary>
	static readonly string[] Months = [
		Tr.N("Jan"), Tr.N("Feb"), Tr.N("Mar"), Tr.N("Apr"), Tr.N("May"), Tr.N("Jun"),
		Tr.N("Jul"), Tr.N("Aug"), Tr.N("Sep"), Tr.N("Oct"), Tr.N("Nov"), Tr.N("Dec"),
	];

	/// <summary>When something happened, newest-friendly: "today 21:40", "yesterday 03:12", "4 mar".</summary>
	public static string When(DateTime t, DateTime now) {
		DateTime day = t.Date;
		// Day comparison uses the calendar date of both values, so 23:59 yesterday and 00:01 today
		// fall on different days.
		if (day == now.Date) return Tr.F("today {0}", t.ToString("HH:mm", CultureInfo.InvariantCulture));
		if (day == now.Date.AddDays(-1)) return Tr.F("yesterday {0}", t.ToString("HH:mm", CultureInfo.InvariantCulture));
		return Date(t, now);
	}

	/// <summary>Just the day part: "today", "yesterday", "4 mar", "4 mar 2024".</summary>
	public static string Day(DateTime t, DateTime now) {
		DateTime day = t.Date;
		if (day == now.Date) return Tr.T("today");
		if (day == now.Date.AddDays(-1)) return Tr.T("yesterday");
		return Date(t, now);
	}

	static string Date(DateTime t, DateTime now) {
		// Month is 1 to 12, hence the minus one as an index.
		string month = Tr.T(Months[t.Month - 1]);
		return t.Year == now.Year ? Tr.F("{0} {1}", t.Day, month) : Tr.F("{0} {1} {2}", t.Day, month, t.Year);
	}

	/// <summary>A file's size: whole megabytes below a gigabyte, else gigabytes to one decimal.</summary>
	public static string Size(long bytes) =>
		bytes < 1L << 30
			? FormattableString.Invariant($"{Math.Max(0L, bytes) >> 20} MB")
			: FormattableString.Invariant($"{bytes / (double) (1L << 30):0.0} GB");
}
