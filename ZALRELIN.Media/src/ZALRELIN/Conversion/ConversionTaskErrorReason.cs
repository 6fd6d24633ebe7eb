/*
 * Names why a conversion task failed; the conversion code shown only ever sets NoEnoughSpace.
 */
namespace ZALRELIN.Conversion {
	public enum ConversionTaskErrorReason {
		None = 0,
		ParamError = 1,
		ConverterError = 2,
		NoEnoughSpace = 3,
    }
}
