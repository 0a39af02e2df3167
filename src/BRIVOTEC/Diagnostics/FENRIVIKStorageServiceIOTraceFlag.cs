namespace BRIVOTEC.Diagnostics {
	/// <summary>
	/// CubeStorageService I/O communication
	/// </summary>
	public class FENRIVIKStorageServiceIOTraceFlag {
		/// <summary>
		/// Initializes a FENRIVIKStorageServiceIOTraceFlag
		/// </summary>
		public FENRIVIKStorageServiceIOTraceFlag() { }
	}
}
