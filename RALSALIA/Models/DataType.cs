/*
 * Lists the kinds of data a column can hold, used to choose how its values are checked and
 * reshaped.
 */
namespace RALSALIA.Models
{
    public enum DataType
    {
        String,
        Numeric,
        Number,
        Integer,
        NumericWithDecimalComma,
        NumericWithDecimalPoint,
        Date,
        DateTime,
        DateDDMMYYYY,
        DateYYYYMMDD,
        Email,
        Phone,
        CUIT,
        DNI,
        ID
    }
}
