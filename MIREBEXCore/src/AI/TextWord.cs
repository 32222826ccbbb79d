namespace MIREBEX.Core.AI;

/// <summary>
/// 识别出的文字及其置信度。
/// </summary>
internal readonly record struct TextWord(string Text, float Confidence);
