/// <summary>
/// Penalty kind; None, the default zero, or Mistake.
/// </summary>
public enum TaltelioPenaltyType
{
    None = 0,
    Mistake
}
