using System.Security.Cryptography;

namespace VideoPhonePeer.Services;

/// <summary>
/// An invite code made of a few words from a fixed list, joined by hyphens.
/// </summary>
public static class InviteCode
{
    /// <summary>
    /// The code's length when the caller asks for no particular one.
    /// </summary>
    public const int DefaultWords = 5;

    /// <summary>
    /// Bits of guess-resistance a code of this many words has.
    /// </summary>
    public static double BitsFor(int words) => words * Math.Log2(Words.Length);

    /// <summary>
    /// True when the word list has 256 words and no repeats.
    /// </summary>
    public static bool ListIsSound()
    {
        // With 256 distinct words each word adds exactly 8 bits.
        return Words.Length == 256 && Words.Distinct(StringComparer.Ordinal).Count() == Words.Length;
    }

    /// <summary>
    /// Generates a random code using the default word count.
    /// </summary>
    public static string Generate(int words = DefaultWords)
    {
        // A count of zero gives an empty code. A negative count throws when the array is
        // allocated.
        var parts = new string[words];
        for (int i = 0; i < words; i++)
        {
            // GetInt32 draws from a cryptographic generator, uniform over the list, so no word is
            // likelier than another.
            parts[i] = Words[RandomNumberGenerator.GetInt32(Words.Length)];
        }
        return string.Join("-", parts);
    }

    /// <summary>
    /// True when a code has fewer words than the generator's default.
    /// </summary>
    public static bool IsWeak(string code)
    {
        // Only the words are counted, not whether they come from the list. Empty pieces are
        // dropped, so "amber--anchor" is two words and weak.
        return code.Split('-', StringSplitOptions.RemoveEmptyEntries).Length < DefaultWords;
    }

    private static readonly string[] Words =
    [
        "amber", "anchor", "apple", "arbor", "arrow", "aspen", "atlas", "autumn", "badge", "bamboo",
        "banjo", "barley", "basin", "beacon", "bellow", "birch", "bishop", "bison", "blanket", "bloom",
        "bonnet", "border", "bottle", "boulder", "bramble", "brass", "bridge", "bronze", "brook", "bucket",
        "bugle", "bundle", "burrow", "button", "cabin", "cactus", "camber", "candle", "canvas", "canyon",
        "cargo", "carrot", "castle", "cavern", "cedar", "celery", "chalk", "chapel", "chime", "chorus",
        "cider", "cinder", "circus", "cliff", "clover", "cobalt", "collar", "comet", "compass", "copper",
        "coral", "cotton", "crater", "crescent", "crimson", "crystal", "cypress", "daisy", "dapple", "delta",
        "denim", "desert", "dial", "diamond", "dolphin", "domino", "donkey", "dragon", "drift", "drummer",
        "dune", "dusk", "eagle", "ember", "emerald", "engine", "ermine", "fable", "falcon", "fathom",
        "feather", "fender", "fennel", "ferry", "fiddle", "fifth", "filter", "finch", "flagon", "flannel",
        "flint", "flower", "flute", "forest", "fossil", "fountain", "foxglove", "fresco", "frost", "funnel",
        "gable", "galleon", "garden", "garnet", "gazelle", "ginger", "glacier", "glimmer", "granite", "gravel",
        "grotto", "guitar", "gully", "gypsum", "hammer", "harbor", "harvest", "hazel", "heather", "hedge",
        "helmet", "hermit", "hickory", "hollow", "honey", "hornet", "hurdle", "indigo", "ingot", "island",
        "ivory", "jackal", "jasper", "jersey", "jigsaw", "jungle", "juniper", "kestrel", "kettle", "keystone",
        "lagoon", "lantern", "lattice", "lavender", "ledger", "lemon", "lichen", "lily", "linen", "lobster",
        "locket", "lotus", "lumber", "lyric", "magnet", "mallet", "mango", "maple", "marble", "marigold",
        "marsh", "meadow", "melon", "mellow", "meteor", "mint", "mirror", "mitten", "monsoon", "mortar",
        "mosaic", "mulberry", "mustard", "nectar", "nettle", "nimbus", "noble", "nomad", "nutmeg", "oasis",
        "obsidian", "octave", "onyx", "opal", "orbit", "orchard", "organ", "osprey", "otter", "oyster",
        "paddle", "pageant", "palace", "pamphlet", "pantry", "parcel", "parsnip", "pasture", "pebble", "pearl",
        "pelican", "pennant", "pepper", "petal", "pewter", "phantom", "piano", "pigment", "pigeon", "pinnacle",
        "pivot", "plateau", "plover", "plume", "pocket", "pollen", "poplar", "portal", "potter", "prairie",
        "prism", "pudding", "pumpkin", "quarry", "quartz", "quiver", "radish", "rafter", "rambler", "rapids",
        "raven", "ribbon", "ridge", "ripple", "river", "rosin", "rudder", "saddle", "saffron", "sage",
        "sailor", "salmon", "sandal", "sapphire", "satchel", "willow"
    ];
}
