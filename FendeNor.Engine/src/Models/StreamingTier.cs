namespace FendeNor.Engine.Models;

/// <summary>What a user's plan allows the stream to use. Free is the same tier as Basic.</summary>
public enum StreamingTier
{
    Basic = 0,
    Free = Basic,
    Pro = 1,
}
