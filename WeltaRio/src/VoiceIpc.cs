/*
 * Parses pipe-delimited local voice IPC lines (CONTROL, ACTION and STATE) into records, throwing
 * InvalidDataException on any malformed field. Each parser runs Split first, then checks the kind
 * tag, the field count and the epoch format. ACTION and STATE hand their trailing fields to
 * Wire.Parse. A LocalControl then decides, by epoch and generation, whether a parsed action or
 * state applies.
 */
using System.Text.RegularExpressions;

namespace WeltaRio;

internal sealed record LocalControl(string Epoch, long Generation, bool Muted, bool Deaf, bool Left)
{
	/// <summary>
	/// A control whose Left flag is set matches nothing, even when the epoch and generation agree.
	/// </summary>
	public bool Matches(string epoch, long generation) => !Left && Epoch == epoch && Generation == generation;

	/// <summary>
	/// After leaving, only a CONFIGURE action with the same epoch and generation is allowed.
	/// </summary>
	public bool Allows(LocalAction action) => Epoch == action.Epoch &&
	                                          Generation == action.Generation && (!Left || action.Command.Action == "CONFIGURE");
}

internal sealed record LocalAction(string Epoch, long Generation, Command Command);

internal sealed record LocalState(string Epoch, long Generation, long Sequence, Command Command);

internal static partial class VoiceIpc
{
	[GeneratedRegex("^[0-9]{1,12}-[0-9]{1,15}$")]
	private static partial Regex EpochPattern();

	private static string[] Split(string text)
	{
		// Accepts 1 to 384 characters, and rejects CR, LF or NUL so that one message cannot span
		// lines.
		if (text.Length is < 1 or > 384 || text.IndexOfAny(['\r', '\n', '\0']) >= 0)
			throw new InvalidDataException("Invalid voice IPC");

		return text.Split('|');
	}

	private static long Generation(string value)
	{
		// Parsed as a long but capped at int.MaxValue, so "-1" parses and is then rejected by the
		// range check.
		if (!long.TryParse(value, out var result) || result is < 0 or > int.MaxValue)
			throw new InvalidDataException("Invalid voice generation");

		return result;
	}

	private static bool Bit(string value) => value switch
	{
		"0" => false,
		"1" => true,
		_ => throw new InvalidDataException("Invalid voice flag")
	};

	public static LocalControl Control(string text)
	{
		var parts = Split(text);
		if (parts.Length != 6 || parts[0] != "CONTROL" || !EpochPattern().IsMatch(parts[1]))
			throw new InvalidDataException("Invalid voice control");

		return new LocalControl(parts[1], Generation(parts[2]), Bit(parts[3]), Bit(parts[4]),
			Bit(parts[5]));
	}

	public static LocalAction Action(string text, long now)
	{
		var parts = Split(text);
		if (parts.Length < 4 || parts[0] != "ACTION" || !EpochPattern().IsMatch(parts[1]))
			throw new InvalidDataException("Invalid voice action");

		// Fields from index 3 on are rejoined with '|' so the command keeps its own pipe-separated
		// fields.
		var command = Wire.Parse(string.Join('|', parts.Skip(3)), now);
		// Any other command, such as MUTE, is rejected here.
		if (command.Action is not ("JOIN" or "CONFIGURE"))
			throw new InvalidDataException("Use the priority control mailbox");

		return new LocalAction(parts[1], Generation(parts[2]), command);
	}

	public static LocalState State(string text, long now)
	{
		var parts = Split(text);
		if (parts.Length != 9 || parts[0] != "STATE" || !EpochPattern().IsMatch(parts[1]) ||
		    !long.TryParse(parts[3], out var sequence) || sequence < 0)
			throw new InvalidDataException("Invalid voice state");

		return new LocalState(parts[1], Generation(parts[2]), sequence,
			Wire.Parse("STATE|" + string.Join('|', parts.Skip(4)), now));
	}

	public static int SelfTest()
	{
		var count = 0;

		void Check(bool value)
		{
			if (!value)
				throw new Exception("Voice IPC test failed");

			count++;
		}

		var muted = Control("CONTROL|1000-1|1|0|0|0");
		// Generation 2 and Left set, so it fails Matches for generation 1 on both counts.
		var deafened = Control("CONTROL|1000-1|2|1|1|1");
		var join = Action("ACTION|1000-1|1|JOIN|" + new string('x', 43) + "|v1|world|1060", 1000);
		Check(muted.Matches(join.Epoch, join.Generation));
		Check(!deafened.Matches(join.Epoch, join.Generation));
		var state = State("STATE|1000-1|1|42|world|1|0|1|1000", 1000);
		Check(muted.Matches(state.Epoch, state.Generation));
		Check(!deafened.Matches(state.Epoch, state.Generation));
		Check(Action("ACTION|1000-1|1|CONFIGURE", 1000).Command.Action == "CONFIGURE");
		Check(deafened.Allows(Action("ACTION|1000-1|2|CONFIGURE", 1000)));
		Check(!deafened.Allows(join));
		foreach (var line in new[] { "CONTROL|bad|1|0|0|0", "CONTROL|1000-1|1|2|0|0", "CONTROL|1000-1|-1|0|0|0" })
		{
			try
			{
				Control(line);
				Check(false);
			}
			catch (InvalidDataException)
			{
				Check(true);
			}
		}

		try
		{
			Action("ACTION|1000-1|1|MUTE|0", 1000);
			Check(false);
		}
		catch (InvalidDataException)
		{
			Check(true);
		}

		// Returns how many Check calls passed.
		return count;
	}
}
