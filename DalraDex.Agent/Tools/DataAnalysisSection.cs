namespace DalraDex.Agent.Tools;

public sealed partial class DataAnalysisTools
{
    /// <summary>The report sections a caller can ask for by name.</summary>
    private enum Section
    {
        /// <summary>
        /// Callers ask for sections by member name, so renaming a member changes what they must ask
        /// for.
        /// </summary>
        Profile,
        Descriptive,
        Correlation,
        Regression,
        Clusters,
        Outliers,
        Distribution,
        Features,
        Pca,
        Changepoints,
    }
}
