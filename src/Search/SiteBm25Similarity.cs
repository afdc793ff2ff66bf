/*
 * Scores Lucene hits with BM25 and stores each field's norm as its term count plus LengthBase.
 * ComputeWeight sums idf over the query's terms and records the field's average length in a Stats
 * weight. GetSimScorer pairs that weight with a segment's norms, and Scorer turns each hit's
 * frequency and decoded length into a score. Norms at or above LengthBase decode through
 * Lucene9Length, and lower ones through a 256-entry table.
 */
using System.Numerics;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Similarities;
using Lucene.Net.Util;

namespace Dorvitix.Core.Search;

/// BM25 with k1 = 1.2 and b = 0.75.  Norms store the field length offset
/// by LengthBase; norms below that offset are decoded as legacy one-byte
/// lengths.
///
/// The SimWeight/SimScorer pair is how a Similarity hands its corpus-level
/// work (idf, average length) to the per-segment scorers.
public sealed class SiteBm25Similarity : Similarity
{
    private const float K1 = 1.2f;
    private const float B = 0.75f;
    private const long LengthBase = 256L;

    /// <summary>
    /// Normalize ignores queryNorm, so the final weight is idf × query boost × top-level boost;
    /// GetValueForNormalization still reports the squared weight.
    /// </summary>
    private sealed class Stats(string field, float idf, float queryBoost, float averageLength)
        : SimWeight
    {
        public string Field { get; } = field;
        public float AverageLength { get; } = averageLength;
        public float Weight { get; private set; } = idf * queryBoost;
        private readonly float _idf = idf;
        private readonly float _queryBoost = queryBoost;

        public override float GetValueForNormalization() => Weight * Weight;

        public override void Normalize(float queryNorm, float topLevelBoost) =>
            Weight = _idf * _queryBoost * topLevelBoost;
    }

    private sealed class Scorer(Stats stats, NumericDocValues? norms) : SimScorer
    {
        private readonly Stats _stats = stats;
        private readonly NumericDocValues? _norms = norms;
        /// <summary>
        /// The weight is captured when the scorer is built, so Normalize must have run before
        /// GetSimScorer.
        /// </summary>
        private readonly float _weight = stats.Weight;

        public override float Score(int doc, float freq)
        {
            // A field without norms is scored without length normalisation.
            if (_norms == null) return _weight * freq / (freq + K1);
            var encoded = _norms.Get(doc);
            var length = encoded >= LengthBase
                ? Lucene9Length(encoded - LengthBase)
                : LegacyLengths[encoded & 0xFF];
            // The 0.25 equals 1 − B. With freq 2 and a length equal to the average, the
            // denominator is 2 + 1.2 × 1 = 3.2, so the score is weight × 0.625.
            return _weight * freq / (freq + K1 * (0.25f + B * length / _stats.AverageLength));
        }

        /// <summary>
        /// Sloppy matches count less as distance grows: 0 gives 1 and 2 gives one third.
        /// </summary>
        public override float ComputeSlopFactor(int distance) => 1f / (distance + 1);
        public override float ComputePayloadFactor(int doc, int start, int end, BytesRef payload) => 1f;
    }

    private static readonly float[] LegacyLengths = BuildLegacyLengths();

    /// <summary>
    /// With 100 documents and a term in 10, this is ln(1 + 90.5 / 10.5) ≈ 2.26; the added 1 keeps
    /// it positive while docFreq does not exceed docCount.
    /// </summary>
    public static float Idf(long docFreq, long docCount) =>
        (float)Math.Log(1 + (docCount - docFreq + 0.5) / (docFreq + 0.5));

    public override long ComputeNorm(FieldInvertState state)
    {
        // Overlap tokens are not counted, so a field of 10 counted terms is stored as 266.
        var numTerms = state.Length - state.NumOverlap;
        return LengthBase + Math.Max(0, numTerms);
    }

    /// Lucene9 vintage encoding: lengths under 24 are exact, larger ones
    /// keep four significant bits.
    public static int Lucene9Length(long length)
    {
        if (length < 24) return (int)length;
        var delta = length - 24;
        var bits = 64 - BitOperations.LeadingZeroCount((ulong)delta);
        if (bits < 4) return (int)length;
        var shift = bits - 4;
        // For length 100, delta 76 has 7 bits, giving shift 3 and mantissa 9, so it decodes to 24
        // + 72 = 96; larger lengths are rounded down to four significant bits.
        var mantissa = ((delta >> shift) & 0x07L) | 0x08L;
        return (int)(24 + (mantissa << shift));
    }

    private static float[] BuildLegacyLengths()
    {
        var lengths = new float[256];
        for (var i = 0; i < 256; i++)
        {
            var norm = SmallSingle.SByte315ToSingle((sbyte)i);
            // Each byte's decoded norm n becomes the length 1/(n·n), and non-positive norms map to
            // 0.
            lengths[i] = norm <= 0 ? 0 : 1 / (norm * norm);
        }
        return lengths;
    }

    public override SimWeight ComputeWeight(float queryBoost, CollectionStatistics collectionStats, params TermStatistics[] termStats)
    {
        // Sum of per-term idfs.
        var docCount = collectionStats.DocCount > 0 ? collectionStats.DocCount : collectionStats.MaxDoc;
        var idf = 0f;
        foreach (var term in termStats) idf += Idf(term.DocFreq, docCount);

        // The average length the scorer divides by; falls back to 1 on an
        // empty collection.
        var totalTermFreq = collectionStats.SumTotalTermFreq;
        var averageLength = totalTermFreq <= 0 || docCount <= 0 ? 1f : (float)((double)totalTermFreq / docCount);
        return new Stats(collectionStats.Field, idf, queryBoost, averageLength);
    }

    public override SimScorer GetSimScorer(SimWeight weight, AtomicReaderContext context)
    {
        var stats = (Stats)weight;
        // Norms are read per segment; a null result means the field has none.
        return new Scorer(stats, context.AtomicReader.GetNormValues(stats.Field));
    }

}
