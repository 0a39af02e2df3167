using global::MIF;

namespace BRIVOTEC.MIF {
    /// <summary>
    /// Provides factory methods for creating MI enumerators over CUBE specific sources.
    /// </summary>
    public static class CubeMifFactory {
    }
}
