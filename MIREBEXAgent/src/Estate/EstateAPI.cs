namespace MIREBEX.Agent.Estate;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// An open channel from another pc: who it came from, sending lines over it, and ending it with
/// a reason.
/// </summary>
internal interface ILoan {
	Pc From { get; }
	/// <summary>Send one line over the channel. <paramref name="answers"/> carries the number the line answers.</summary>
	void Send(JsonObject line, long? answers = null);
	/// <summary>
	/// The reason stays on this side; the receiving work's Ended takes no arguments.
	/// </summary>
	void End(string why);
}

/// <summary>
/// The receiving side of a loan: its lines, each with the number it answers, and its end.
/// </summary>
internal interface ILoanWork {
	/// <summary>one line, the answer's number carried beside it</summary>
	void Line(JsonObject line, long? n);
	/// <summary>
	/// Carries no reason, so receivers cannot tell why the loan ended.
	/// </summary>
	void Ended();
}

/// <summary>Bytes that arrived, and the offset they start at.</summary>
internal delegate void BytesCame(long at, ReadOnlySpan<byte> bytes);

internal enum PullAnswer {
	Read,
	Gone,
	Refused,
	Retry,
}
