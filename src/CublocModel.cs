/*
 * Member names are compared as strings with the model text in program files, so names must match
 * that text exactly.
 */
namespace Elvelio.Cubloc.Download
{
    public enum CublocModel
    {
        TPC91A,
        CB210,
        CB220,
        CB280,
        CB290,
        CT1700,
        CB405,
        CB400,
        TPC92A,
        CB320,
        CB380,
        MSB764,
        TPCFXX,
        CT1820
    }
}
