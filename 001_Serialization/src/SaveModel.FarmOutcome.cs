/*
 * Plans a guided planting of one crop outcome on a farm and returns the plan with a readable
 * preview, without applying it. PlanFarmOutcome checks the farm, the selected plots, the crops
 * that stay and their neighbours, in that order. It then picks plots, temperature and light, works
 * out supplement top-ups against storage space, and chooses a water cistern. Every refusal is
 * thrown as a plain Exception with a message for the player, so no plan is returned. It reads
 * shared SaveModel state such as Bytes, Crops, FarmZones, Items and Cisterns.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public partial class SaveModel
{
    public FarmOutcomePlan PlanFarmOutcome(string farmId, string plant, string output, string[] selected, bool wholeFarm, bool replace, bool ready)
    {
        if (FarmError != null) throw new Exception(FarmError);
        var cat = OutcomeCatalog();
        // Single throws if the catalog has no entry for this plant, or more than one.
        var d = cat.Outcomes.Single(x => x.Plant == plant);
        if (output != d.Fruit && output != d.Extra) throw new Exception("Output does not belong to this crop");
        if (d.TemperatureMask == 0 || d.LightMask == 0) throw new Exception(d.Name + " has no verified ordinary light/temperature setup. This special outcome is unavailable until its game rules are verified.");
        // The farm id "*" takes the zones of every farm rather than one.
        var zones = FarmZones.Where(x => farmId == "*" || x.Farm.Id == farmId).ToArray();
        if (zones.Length == 0) throw new Exception("Select an owned xenic farm");
        var crops = Crops.Where(x => farmId == "*" || x.FarmId == farmId).ToArray();
        if (zones.Any(x => x.Unknown)) throw new Exception("Unknown plot layout; no changes staged");
        // Only the first zone's farm is read, both for the enabled flag and, later, for the
        // cistern base.
        var farm = zones[0].Farm;
        int[] enabled = BaseRanges(farm, "enabled")["enabled"];
        if (Bytes[enabled[0]] == 0) throw new Exception("Enable this farm in-game before using guided planting");
        // A whole-farm plan takes every crop id of the matched farms, growing ones included. A
        // null selection becomes an empty set and is refused on the next line.
        HashSet<string> allowed = new HashSet<string>(wholeFarm ? crops.Where(x => farmId == "*" || x.FarmId == farmId).Select(x => x.Id) : (selected ?? new string[0]));
        if (allowed.Count == 0) throw new Exception("Select empty plots, or use the whole-farm button");
        if (allowed.Any(id => zones.All(z => !z.Plots.Contains(id)))) throw new Exception("Selected plots belong to a different farm");
        if (!wholeFarm && replace) throw new Exception("Replacing crops is available only for an explicit whole-farm plan");
        // Without replace, every allowed plot must be empty (state 3). This also applies to
        // whole-farm plans.
        if (!replace && allowed.Any(id => crops.Any(c => c.Id == id && c.State != 3))) throw new Exception("Selected plots must be empty. Existing crops are preserved.");
        // Every crop that stays must be this plant or its Gather form. Any other crop refuses the
        // plan; empty plots are not crops that stay.
        foreach (var c in crops.Where(x => x.State != 3 && !(replace && allowed.Contains(x.Id)))) if (c.PlantId != d.Plant && c.PlantId != d.Gather) throw new Exception("This farm contains " + c.Name + " in plot " + c.Plot + ". Shared temperature/light and crop spreading make a mixed-outcome plan unsafe. Use another farm, harvest/clear it, or explicitly replace the whole farm.");
        var chosen = new HashSet<string>();
        bool spaced = NeedsSpacing(d);
        foreach (var z in zones)
        {
            // Plots counted as empty are crop entries in state 3; only the allowed ones are planned.
            var empty = crops.Where(x => x.ZoneId == z.Id && x.State == 3 && allowed.Contains(x.Id)).ToArray();
            if (empty.Length == 0) continue;
            if (wholeFarm && spaced)
            {
                // Splits the empty plots into two checkerboard sets on a 3-wide grid by the parity
                // of row plus column. Plot 4 gives 1+1=2 (even), and plot 1 gives 0+1=1 (odd). The
                // larger set wins. On a tie the stable sort keeps the even set.
                var alternatives = new List<CropInfo[]> {
                    empty.Where(x => (x.Plot/3 + x.Plot%3)%2==0).ToArray(),
                    empty.Where(x => (x.Plot/3 + x.Plot%3)%2==1).ToArray()
                };
                foreach (var pick in alternatives.OrderByDescending(x => x.Length).First()) chosen.Add(pick.Id);
            }
            else foreach (var pick in empty) chosen.Add(pick.Id);
        }
        if (chosen.Count == 0) throw new Exception("No safe empty plots are available with this crop's spacing rules");
        foreach (var c in crops.Where(x => (!replace || !allowed.Contains(x.Id)) && chosen.Contains(x.Id))) foreach (var n in FarmNeighbors(c))
        {
            // A neighbour that will also be planted counts as this plant. A neighbour being
            // replaced counts as nothing. Any other neighbour is judged by its current definition.
            var nd = chosen.Contains(n.Id) ? d : (replace && allowed.Contains(n.Id) ? null : DefinitionForCrop(n, cat));
            // Refuses when any bit of the plant's NoNeighbor mask matches the neighbour's BioTag.
            if (nd != null && (d.NoNeighbor & nd.BioTag) != 0) throw new Exception("Neighbor conflict in zone " + c.ZoneId + ", plot " + c.Plot + ". Leave a gap between these crops.");
            if (nd != null && nd.Adjacency.Any(a => a.Rate > 0)) throw new Exception("A neighboring crop increases death risk. Leave a gap between these crops.");
        }
        // Default temperature index: 0 Cold, 1 Temperate, 2 Warm, 3 Hot. Light: 0 UV, 1 Natural, 2
        // Dark. These match the name arrays used in the preview.
        int temperature = d.Plant == "Sulfwood" ? 3 : d.Plant == "SourEinkorn" ? 2 : (d.Plant == "ChillyEinkorn" || d.Plant == "Dreamwood") ? 0 : 1;
        int light = d.Plant == "Dreamwood" ? 2 : 0;
        // If the default is not allowed, the lowest allowed index is used. For example, mask
        // 0b1100 with default 1 gives 2 (Warm). First throws if no set bit lies in the range.
        if ((d.TemperatureMask & (1 << temperature)) == 0) temperature = Enumerable.Range(0,4).First(v=>(d.TemperatureMask&(1<<v))!=0);
        if ((d.LightMask & (1 << light)) == 0) light = Enumerable.Range(0,3).First(v=>(d.LightMask&(1<<v))!=0);
        if (d.Supplements.Contains("Demi-sun") && d.Supplements.Contains("Sulfanucus")) throw new Exception("Contradictory supplement definitions");
        var zoneIds = zones.Where(x => x.Plots.Any(p => chosen.Contains(p))).Select(x => x.Id).ToArray();
        var stock = FarmStock(farm, out var _);
        var add = new Dictionary<string, int>();
        // Each supplement is stocked to 25 per configured zone. With 2 zones the target is 50, so
        // an existing 30 means adding 20.
        int target = zoneIds.Length * 25;
        foreach (string id in d.Supplements)
        {
            if (!Items.Any(x => x.Id == id)) throw new Exception("Unknown supplement definition");
            int existing = stock.ContainsKey(id) ? stock[id] : 0;
            if (existing < target) add[id] = target - existing;
        }
        // Storage is each count times the item's Storage size. Items.Single throws on a stock item
        // it does not know.
        double required = add.Sum(x => x.Value * Items.Single(i => i.Id == x.Key).Storage);
        double occupied = stock.Sum(x => x.Value * Items.Single(i => i.Id == x.Key).Storage);
        // All stock counts against the 20-unit capacity, not only supplements, each unit at its
        // item's storage size. The small tolerance absorbs double rounding.
        if (required > 0 && occupied + required > 20.000001) throw new Exception("The farm's supplement storage has insufficient free space. Move unused supplies out before guided planting; existing supplies will not be deleted or overfilled.");
        string water = null;
        // Needs 49 water per configured zone, summed over the water cisterns of the first zone's
        // base.
        int waterTarget = zoneIds.Length * 49;
        var cisterns = Cisterns.Where(x => StorageBaseId(x.Id) == zones[0].BaseId).ToArray();
        if (cisterns.Where(x => x.Item != null && x.Item.Id == "Water").Sum(x => x.Quantity) < waterTarget)
        {
            // Prefers a cistern that already holds water, then an empty one. Cisterns holding
            // another liquid are never picked.
            var cistern = cisterns.FirstOrDefault(x => x.Item != null && x.Item.Id == "Water") ?? cisterns.FirstOrDefault(x => x.Quantity == 0);
            if (cistern == null) throw new Exception("This base needs a water cistern. Build one or empty a standard cistern first. Other liquids will not be replaced.");
            water = cistern.Id;
        }
        // Reserved counts allowed plots that were not chosen, such as the ones the checkerboard
        // left out.
        var plan = new FarmOutcomePlan { FarmId = farmId, Plant = plant, Output = output, Plots = chosen.OrderBy(x => x).ToArray(), Zones = zoneIds, Temperature = temperature, Light = light, Ready = ready, Replace = replace, WaterTank = water, SupplyAdds = add, Reserved = allowed.Count - chosen.Count };
        var sb = new StringBuilder();
        sb.AppendLine("Desired output: " + Items.Single(x => x.Id == output).Name + " (" + d.Name + ")");
        sb.AppendLine(chosen.Count + " plots; " + plan.Reserved + " plots left empty for safe spacing; " + zoneIds.Length + " zones configured.");
        sb.AppendLine("Farm temperature: " + new[] {"Cold","Temperate","Warm","Hot"}[temperature] + "; light: " + new[] {"UV","Natural","Dark"}[light] + ". Zone liquid: Water.");
        // Supplement id "Demi-sun" is shown as Uviddy. Every other id is shown as Lif Super.
        sb.AppendLine("Supplements: " + (d.Supplements.Length == 0 ? "None" : string.Join(" + ", d.Supplements.Select(x => x == "Demi-sun" ? "Uviddy" : "Lif Super" )))
            + ". Physical top-ups: " + (add.Count == 0 ? "not needed" : string.Join(", ", add.Select(x => (x.Key == "Demi-sun"?"Uviddy":"Lif Super") + " x" + x.Value))));
        sb.AppendLine(water == null ? "Existing cistern water retained." : "One empty/water cistern will be filled with Water; other liquids are preserved.");
        // Allowed crops in state 4 are reported as harvested; all other allowed crops, empty ones
        // included, are reported as cleared.
        if (replace) { int harvested = crops.Count(x => allowed.Contains(x.Id) && x.State == 4); int cleared = crops.Count(x => allowed.Contains(x.Id) && x.State != 4); sb.AppendLine("Replace whole farm: " + harvested + " ready crops harvested to inventory first; " + cleared + " growing/dead crops cleared."); }
        sb.AppendLine(ready ? "Ready to harvest: one unit of each product per planted plot." : "Established crop planted at zero growth; the game grows it normally. Starter supplies cover about 24 base hours per active zone; keep water, supplements and power supplied.");
        sb.AppendLine("Products: " + Items.Single(x => x.Id == d.Fruit).Name + " + " + Items.Single(x => x.Id == d.Extra).Name + ". No research/XP or quest callbacks are simulated.");
        plan.Preview = sb.ToString();
        return plan;
    }
}
