namespace MIREBEX.Agent;

/// <summary>
/// The picture embedder: given the frames' bytes, the frames' vectors (empty for a blank run) and
/// the model version that produced them. The interface lets the logic that uses it be tested
/// without a model running.
/// </summary>
internal interface IPictureEmbedder {
	(float[][] Vectors, string Version) Embed(IReadOnlyList<byte[]> frames);
}
