/*
 * Sample categories, with fixed numeric values from zero to four.
 */
namespace MLPA_Sample_Anonymiser_Support_Tool.UI {
    public enum SampleType {
        Reference = 0,
        Sample = 1,
        PositiveReference = 2,
        NoDNA = 3,
        DigestedSample = 4,
    }
}
