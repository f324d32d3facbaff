namespace AllaVia.Sidecar;

/// <summary>
/// JobBytes and FreeBytes are byte counts. 8UL &lt;&lt; 30 is 8 GiB.
/// </summary>
internal sealed record LocalAiProfile(
    string Id,
    string Name,
    string Sha256,
    long Bytes,
    ulong JobBytes,
    ulong FreeBytes)
{
    internal static readonly LocalAiProfile Qwen25 = new(
        "qwen25-7b", "Qwen2.5 7B Instruct",
        "2BADA8A7450677000F678BE90653B85D364DE7DB25EB5EA54136ADA5F3933730",
        4_683_073_952, 8UL << 30, 11_811_160_064);

    internal static readonly LocalAiProfile Qwen35 = new(
        "qwen35-2b", "Qwen3.5 2B",
        "57A1085840F497D764A7FC5D346922DBDE961EFB54CC792EA81D694FD846A1D8",
        1_396_198_496, 4UL << 30, 5UL << 30);

    internal static readonly LocalAiProfile Qwen35Four = new(
        "qwen35-4b", "Qwen3.5 4B",
        "13C16F426047E2DE38CD075BDADE4A7BCBC8C774384876F677740CDA65F8A983",
        3_013_027_808, 6UL << 30, 7UL << 30);

    /// <summary>
    /// A null id selects Qwen25.
    /// </summary>
    internal static LocalAiProfile ForTrial(string id)
        => id switch
        {
            "qwen25-7b" or null => Qwen25,
            "qwen35-2b" => Qwen35,
            "qwen35-4b" => Qwen35Four,
            _ => throw new InvalidDataException("Unknown local AI trial model.")
        };

    /// <summary>
    /// Only the two Qwen3.5 profiles carry an image model. Reading Vision on Qwen25 throws.
    /// </summary>
    internal (long Bytes, string Sha256) Vision => Id switch
    {
        "qwen35-2b" => (668_227_136,
            "044A0EA136CCA70711AE16E23B24D754B44EAB6F2462D187AEE4D7C7A9503D36"),
        "qwen35-4b" => (672_423_488,
            "659B59DD44B73B1CD34AF6CC424669484B06DC80F4340ADF8EA84AD776EEF813"),
        _ => throw new InvalidDataException("This local model cannot read images.")
    };

    /// <summary>
    /// The largest page image sent to the vision model: 1024 image tokens of 28 by 28 pixels.
    /// </summary>
    internal int VisionPixels => 1024 * 28 * 28;

    /// <summary>
    /// Memory allowed to llama-server: the model's job allowance plus the image model when the
    /// profile carries one.
    /// </summary>
    internal ulong ServingBytes => Id == "qwen25-7b" ? JobBytes : JobBytes + (ulong)Vision.Bytes;
}
