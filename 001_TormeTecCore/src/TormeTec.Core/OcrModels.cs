/*
 * Describes the text-recognition models that are fetched rather than shipped, as three linked
 * tables. Languages turns a two-letter language code into a tesseract id, and Files turns that id
 * into the SHA-256 digest and byte size a fetched file must match. Bundled names the ids an
 * installer already carries. Every id that Languages yields has an entry in Files. All three
 * tables use ordinal comparison, so lookups are case-sensitive: "he" matches, "HE" finds nothing.
 */
namespace TormeTec.Core;

/// <summary>What is known about the text-recognition models that are not shipped: their release tag and every language's digest and size, so the download can check what it fetched, and which languages are bundled.</summary>
public static class OcrModels
{
    /// <summary>
    /// The release whose assets the digests and sizes in Files describe. A fetched model only
    /// matches its entry when it comes from this same release, so changing the tag means replacing
    /// every digest and size in Files along with it.
    /// </summary>
    public const string Tag = "4.1.0";

    /// <summary>Language codes to the tesseract ids the releases are named by, including the deprecated alias "iw" for Hebrew.</summary>
    public static readonly IReadOnlyDictionary<string, string> Languages =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["am"] = "amh", ["as"] = "asm", ["be"] = "bel", ["bg"] = "bul", ["bn"] = "ben",
            ["bo"] = "bod", ["el"] = "ell", ["fa"] = "fas", ["gu"] = "guj", ["he"] = "heb",
            ["hy"] = "hye",
            ["iw"] = "heb", ["ka"] = "kat", ["kk"] = "kaz", ["km"] = "khm", ["kn"] = "kan",
            ["ky"] = "kir", ["lo"] = "lao", ["mk"] = "mkd", ["ml"] = "mal", ["mn"] = "mon",
            ["my"] = "mya", ["ne"] = "nep", ["or"] = "ori", ["pa"] = "pan", ["ps"] = "pus",
            ["sd"] = "snd", ["si"] = "sin", ["sr"] = "srp", ["ta"] = "tam", ["te"] = "tel",
            ["tg"] = "tgk", ["ti"] = "tir", ["tt"] = "tat", ["ug"] = "uig", ["ur"] = "urd",
            ["yi"] = "yid",
        };

    /// <summary>tesseract id to its release asset's SHA-256 digest and size, sorted by id.</summary>
    public static readonly IReadOnlyDictionary<string, (string Sha256, long Size)> Files =
        new Dictionary<string, (string, long)>(StringComparer.Ordinal)
        {
            // Each entry pairs a 64-character lowercase hex SHA-256 with the asset's length in
            // bytes. A downloaded file can be checked by comparing its size first, then its
            // digest. Lookup always goes through Languages first. For example, "he" gives "heb",
            // whose entry expects 961404 bytes. "iw" reaches that same entry, because both codes
            // map to one id. Because "heb" is also in Bundled, its entry is needed only when the
            // bundled copy is absent. There are 36 entries for 37 language codes; the single alias
            // accounts for the difference.
            ["amh"] = ("3ec3311833a108e07d58a1152b00c0cf1848752e4f85769d46e8ca2b718a2ccc", 5470094L),
            ["asm"] = ("299c7f6135ac72ca4820d4c39e3cf65b32b24127fc78c4938d11153adbb9fa77", 2045427L),
            ["bel"] = ("9c6668a0b202f3dcfe074b64620d108e1902ca7498a40b5a11b4a3da6112d58f", 3692098L),
            ["ben"] = ("31163084c279aaebd376216f0c3d5c17ad4b5fee8db49dae79c20000b5de5964", 855841L),
            ["bod"] = ("1aab1db8dae337dfc8fa0f94a1c137c47e4c7857c3e6b30093ec726cef912a0b", 1966440L),
            ["bul"] = ("aebc9b0fcc8cfaf8a9f38a02bb7b85052bd850744696a2c11cf0081820e5b21e", 1675212L),
            ["ell"] = ("4fba8a0b461038d51f1c20d043d4f2ac38c4e778f1b90830847f7bd8fa3ba726", 1419514L),
            ["fas"] = ("db1c0a91208aff00d3cf1ed2c1d23f76419afd5f024688b4f71adc3f2ce4a505", 431500L),
            ["guj"] = ("fa69658614b4946a9afae8853d67e0689838803dfa3d12c2e35ec53ee6f8df34", 1418394L),
            ["heb"] = ("11f9e43ab227f786352a50f75c94c2e9906f1baba86d93276da19da7ce0904db", 961404L),
            ["hye"] = ("b701d0d95799a716143dedb0197504e56f27a1bb133d6607ff5778c6988cb67c", 3463717L),
            ["kan"] = ("bd31e6b6ae93271e3bcf5383d306d8eefbb91542937cd6d735a5930c970e61d8", 3608331L),
            ["kat"] = ("557abb6f1c68bc1b286f1bdd00bb6b82f85a427a91899807dab6c2f6c7986731", 2524769L),
            ["kaz"] = ("fcc01eed3815a42b9c6321c4c9d3606f39b166cbf95ade98b7d8d12063eae53d", 4734644L),
            ["khm"] = ("47f110575341b322052f3becbefee61a3ecf1ef549352b5d4d33d28afe30d099", 1446926L),
            ["kir"] = ("9777956300900b528d26932cf80693f95e75143433fb851d567194bcc38a31ae", 9928497L),
            ["lao"] = ("20124962e93e68121e02c49a949d1f9df5db87dd62e5e4aa578362ca532444f8", 6386744L),
            ["mal"] = ("bd05cbf1b197e7810d2903419aedb06f9ef77bfedf50b358673c1d18d707cdb4", 5275996L),
            ["mkd"] = ("58622bf154830fa62103359938564aeb8112b929759e22a48224f3ecfaac34c6", 1600188L),
            ["mon"] = ("a151a3806d61ac43619cd383896d551ba5c3b07388ffec6fc83c8c604d677570", 2137042L),
            ["mya"] = ("02aa6c25cfe9e583fa7b5d4131eac948f962308983f0f397df077dea58212b03", 4640561L),
            ["nep"] = ("280ba9450b4f21afbf5985e0de87857b75a972577c50ef0603c141ddde4f1cb8", 1002911L),
            ["ori"] = ("36f3135e61d501a3acfad41f5fe60b8e791274fff4c5375c969fdcca980cdbac", 1480066L),
            ["pan"] = ("1ec0907fc3534065ea9ae190c6bb7ec9e5c74fd9d2fa996aaec7407f11ad8131", 497721L),
            ["pus"] = ("f15550bfe3a20ca781cf5afb7b2af6ee769c6521cf4bb990848e72856b484600", 1772087L),
            ["sin"] = ("bc75c6df2375a30c9f7e759fa7d4b58ae3ecf9ce72668a702d01acb13e551422", 1727413L),
            ["snd"] = ("f25cae3b325b0a6dc4dd5d8aeb3ac40b129a18bdd92666317022ee198f7878a7", 1694035L),
            ["srp"] = ("aa41ae3d9cc705e60d398ab38a5c3cc8b772c0d420c7d4f0859beb13d0e321b6", 2149931L),
            ["tam"] = ("d02fbec24be4b07e32e80d0ccfc3b6b67a3c5d61c9d0a7c8532677990912c6ec", 3237963L),
            ["tat"] = ("7ad946d753f4b9688e4e4bcf525a931f486da4aaa9020e32b6a7262718bdf093", 1072896L),
            ["tel"] = ("d10691fddd5b67802e1c12800ebb321d3b8bcd8d24a2ac3ff206f93188c04ab5", 2769654L),
            ["tgk"] = ("7b32ed1374649b9b44b9a20ed07f1e86c1e1004c3bd11ce182496a47a18cb321", 2602685L),
            ["tir"] = ("73d7430c22a062b061f603a2c1d70c4ea4aa092f7a932a97921926e15b4fdb3d", 378822L),
            ["uig"] = ("163b360268c39fc69e0c0dc9299c06dfe7a6c51ef8f33766da75022217b69b22", 2794272L),
            ["urd"] = ("62e8250ce2a994106e313a82e26a516a39e2cf159d0ce3c5b5008387fd0d555f", 1398718L),
            ["yid"] = ("f9a3d74076460a505dc0c6b59a0f5bd1108c6436d570954223b3695988d1666d", 545606L),
        };

    /// <summary>The languages an installer carries, so they need nothing fetched.</summary>
    public static readonly IReadOnlySet<string> Bundled = new HashSet<string>(StringComparer.Ordinal) { "heb" };
}
