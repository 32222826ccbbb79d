namespace MIREBEX.Agent;

/// <summary>
/// What the GPU check found. Three distinct answers: an encoder that runs, one the driver will
/// not start, and one that could not be asked at all, which says nothing about whether the
/// encoder works.
/// </summary>
internal enum GpuProbe {
	Runs,
	Unusable,
	/// <summary>
	/// Failed means the probe could not ask; never treat it as Unusable.
	/// </summary>
	Failed,
}
