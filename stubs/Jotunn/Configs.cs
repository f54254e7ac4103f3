// Stand-in for Jötunn.Configs: a piece's table, category and cost, as the mod fills them.
using System.Collections.Generic;

namespace Jotunn.Configs;

public class PieceConfig
{
    public string PieceTable { get; set; }
    public string Category { get; set; }
    public List<RequirementConfig> Requirements { get; } = [];

    public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
}

public class RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
{
    public string Item = item;
    public int Amount = amount, AmountPerLevel = amountPerLevel;
    public bool Recover = recover;
}
