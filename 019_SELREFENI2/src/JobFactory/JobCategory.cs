/*
 * Enumerates job categories. A default-initialised value is PlaylistManagement, the first member,
 * not Undefined.
 */
namespace SELREFEN.I2.JobFactory
{
	public enum JobCategory
	{
		PlaylistManagement,
		JobManagement,
		Install,
		Cleanup,
		Data,
		Status,
        Test,
        I2HDConfiguration,
		I2JRConfiguration,
		Audio,
		Diagnostic,
		PPV,
		StarBundles,
		StarBundleMaintenance,
		System,
		Universal,
		Undefined

	}
}
