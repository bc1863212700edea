/*
 * Error records produced by the consistency checks. The base class keeps a key, a message and
 * optional data. The generic subclasses add nothing but type arguments that name one to three
 * Solution types, and each one forwards its arguments to the next less generic level. Every
 * constructor is internal.
 */
namespace Telrovik.DataMigrationLayer
{
    public class CheckError<TSolution1, TSolution2, TSolution3>
        : CheckError<TSolution1, TSolution2>
        where TSolution1 : Solution
        where TSolution2 : Solution
        where TSolution3 : Solution
    {
        internal CheckError(object key, string error, object data = null)
            : base(key, error, data)
        { }
    }

    public class CheckError<TSolution1, TSolution2>
        : CheckError<TSolution1>
        where TSolution1 : Solution
        where TSolution2 : Solution
    {
        internal CheckError(object key, string error, object data = null)
            : base(key, error, data)
        { }
    }

    public class CheckError<TSolution1>
        : CheckError
        where TSolution1 : Solution
    {
        internal CheckError(object key, string error, object data = null)
            : base(key, error, data)
        { }
    }

    public class CheckError
    {
        internal CheckError(object key, string error, object data = null) 
        {
            // A null key becomes "(allgemein)"; any other key is stored as its ToString text.
            Key = key?.ToString() ?? "(allgemein)";
            Error = error;
            Data = data;
        }
        public object Data { get; }
        public string Key { get; }
        public string Error { get; }

        public override string ToString()
        {
            return Key + ": " + Error;
        }
    }
}
