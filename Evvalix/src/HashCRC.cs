namespace Evvalix
{
    //this adds a custom function to SQLite titled HashCRC. It returns the CRC
    // for whatever value you give it 
    //This class must be declared with SQLiteFunctionAttribute
    [System.Data.SQLite.SQLiteFunction(Name = "HashCRC", Arguments = 1, FuncType = System.Data.SQLite.FunctionType.Scalar)]
    class HashCRC : System.Data.SQLite.SQLiteFunction
    {
        //A function must override one (or both) of the following methods.
        //This one is for scalar (non-aggregate) functions. args is an array of user-provided
        //arguments in the SQL query.
        //The return value will be assigned to the expression.
        public override object Invoke(object[] args)
        {
            return Extensões.ExtCriptografia.ToCRC(args[0] as string);
        }
    }
}
