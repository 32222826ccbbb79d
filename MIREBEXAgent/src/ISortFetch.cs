namespace MIREBEX.Agent;

/// <summary>
/// The prefetch queue, as the detection loop sees it: the tail it should fetch next, and later
/// what those fetches produced. The seam is what lets the pass's sort be tested on its judgements.
/// </summary>
internal interface ISortFetch {
	/// <summary>
	/// Take the pass's tail and clear the queue behind it.
	/// </summary>
	SortNeeds Refuse();

	/// <summary>
	/// Put a needs-order the caller already holds back at the front, so it is fetched before
	/// anything the queue accumulated.
	/// </summary>
	void Ahead(SortNeeds needs);
}
