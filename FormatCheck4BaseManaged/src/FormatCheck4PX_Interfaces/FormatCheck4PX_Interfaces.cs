using System.Collections.Generic;

namespace FormatCheck4PX_Interfaces
{
    /// <summary>
    /// A multi-dictionary: enumerates one pair per key with all of that key's values.
    /// </summary>
    public interface IMultiDictionaryT<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
    {
        TValue FirstOrDefault(TKey Key);

        void Add(TKey key, TValue value);
    }

    public interface IStringStringMultiDictionary : IMultiDictionaryT<string, string>
    {
    }

    public interface IManagedDocument
    {
        System.IO.Stream Content();

        IStringStringMultiDictionary Dictionary();
    }

    public interface IManagedDocumentBatch : IMultiDictionaryT<string, IManagedDocument>
    {
        IStringStringMultiDictionary GetMainDictionary();
    }

    public interface ICheckMessagePX : IMultiDictionaryT<string, string>
    {
    }

    public interface ICheckMessagesPX : IMultiDictionaryT<ResultLevel, ICheckMessagePX>
    {
    }

    public interface ICheckResultPX
    {
        bool AddMessage(ICheckMessagePX message);

        ICheckMessagesPX GetResultI(CheckerType checkerType);

        ICheckMessagesPX GetResultI();

        string GetProtocol();
    }

    public interface IChecker
    {
        void validate(IManagedDocumentBatch documentBatchPX, ICheckResultPX resultPX);
    }

    /// <summary>
    /// Same values as the engine's ICheckMessage.CheckerType; GetProtocol walks from the first to the last.
    /// </summary>
    public enum CheckerType
    {
        HasSubset,
        task,
        ObjCheckers
    }

    public enum ResultLevel
    {
        error
    }
}
