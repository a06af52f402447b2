using Evvalix.Extensões;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace Evvalix
{
    //this adds a custom function to SQLite titled HashMD5. It returns the MD5 Hash in 
    // hex string for whatever value you give it 
    //This class must be declared with SQLiteFunctionAttribute
    [SQLiteFunction(Name = "HashMD5", Arguments = 1, FuncType = FunctionType.Scalar)]
    class HashMD5 : SQLiteFunction
    {
        //A function must override one (or both) of the following methods.
        //This one is for scalar (non-aggregate) functions. args is an array of user-provided
        //arguments in the SQL query.
        //The return value will be assigned to the expression.
        public override object Invoke(object[] args)
        {
            return Extensões.ExtCriptografia.ToMD5(args[0] as string);
        }
    }
}
