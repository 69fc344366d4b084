namespace IconRendering;

/// <summary>
/// One step of a character sequence: the clip and how many times it plays in a row; 0 repeats it
/// until other steps replace it.
/// </summary>
public sealed record AnimationStep(string Clip, int Count);
