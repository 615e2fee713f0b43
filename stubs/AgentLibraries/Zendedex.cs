// Stand-in for the Zendedex libraries the agent is built on: file version information, the hash
// algorithms the agent identifies files with, and the approval metadata names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Zendedex.Diagnostics
{
    [Serializable]
    public class FileVersionInformation
    {
        public Exception Exception { get; set; }
        public string FileName { get; set; }
        public string OriginalFilename { get; set; }
        public string FileDescription { get; set; }
        public string FileVersion { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string CompanyName { get; set; }
    }

    public static class FileVersionInfoUtil
    {
        /// <summary>A failure to read the file is returned in Exception, not thrown.</summary>
        public static FileVersionInformation GetFileVersionInformation(string path)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                return new FileVersionInformation
                {
                    FileName = info.FileName,
                    OriginalFilename = info.OriginalFilename,
                    FileDescription = info.FileDescription,
                    FileVersion = info.FileVersion,
                    ProductName = info.ProductName,
                    ProductVersion = info.ProductVersion,
                    CompanyName = info.CompanyName,
                };
            }
            catch (Exception e)
            {
                return new FileVersionInformation { Exception = e };
            }
        }
    }
}

namespace Zendedex.Security.Cryptography.Algorithms
{
    [Flags]
    public enum HashAlgorithmPurposes
    {
        None = 0,
        FileCatalogWhitelistCompatible = 1,
    }

    public static class HashAlgorithms
    {
        public static readonly Guid SHA1Id = new Guid("2b0ad62f-3a55-4f0c-8d6e-5b9f3a1c7e21");
        public static readonly Guid SHA256Id = new Guid("9c4e1f7a-6d2b-4a83-b5f0-0e7d8c3a2f64");
    }

    public interface IHashAlgorithm
    {
        byte[] ComputeFileHash(string path);
    }

    public interface IXmlSignatureAlgorithm
    {
    }

    public class RsaSha256XmlSignatureAlgorithm : IXmlSignatureAlgorithm
    {
    }

    public class HashAlgorithmProvider
    {
        public HashAlgorithmProvider(Guid id, HashAlgorithmPurposes purposes, Func<IHashAlgorithm> createFunc)
        {
            Id = id;
            Purposes = purposes;
            CreateFunc = createFunc;
        }

        public Guid Id { get; }
        public HashAlgorithmPurposes Purposes { get; }
        public Func<IHashAlgorithm> CreateFunc { get; }
    }

    public interface IHashAlgorithmFactory
    {
        IEnumerable<HashAlgorithmProvider> GetAllAlgorithmsForPurpose(HashAlgorithmPurposes purpose);
    }

    public class HashAlgorithmFactory : IHashAlgorithmFactory
    {
        private static readonly HashAlgorithmProvider[] Providers =
        {
            new HashAlgorithmProvider(HashAlgorithms.SHA1Id, HashAlgorithmPurposes.FileCatalogWhitelistCompatible, () => new FileHashAlgorithm(SHA1.Create)),
            new HashAlgorithmProvider(HashAlgorithms.SHA256Id, HashAlgorithmPurposes.FileCatalogWhitelistCompatible, () => new FileHashAlgorithm(SHA256.Create)),
        };

        public IEnumerable<HashAlgorithmProvider> GetAllAlgorithmsForPurpose(HashAlgorithmPurposes purpose)
            => Providers.Where(p => (p.Purposes & purpose) == purpose);

        private sealed class FileHashAlgorithm : IHashAlgorithm
        {
            private readonly Func<HashAlgorithm> _create;

            public FileHashAlgorithm(Func<HashAlgorithm> create)
            {
                _create = create;
            }

            public byte[] ComputeFileHash(string path)
            {
                using (HashAlgorithm algorithm = _create())
                using (FileStream file = File.OpenRead(path))
                {
                    return algorithm.ComputeHash(file);
                }
            }
        }
    }
}

namespace Zendedex.Data.Contracts.Constants
{
    public static class ApprovalMetadata
    {
        public static readonly XName ApprovalConsumedByProcessId = XName.Get("{urn://metadata.elderen.com/}ApprovalConsumedByProcessId");
        public static readonly XName ApprovalConsumedByProcessPath = XName.Get("{urn://metadata.elderen.com/}ApprovalConsumedByProcessPath");
    }
}
