/*
 * Routes file operations to the S3, Azure, Google or local backend chosen from the path, and adds
 * upload and download benchmarks built on those same routed calls. Most methods route on their
 * path argument, but Upload routes on the destination so the backend is chosen by where the data
 * goes. The benchmarks write random local files into a temp folder, time each routed Upload or
 * Download per size and run, and print a report to the console. Finally blocks then remove the
 * temp folder and, for downloads, the uploaded copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud {

    public class CloudFile : ICloudFile {

        private readonly IAzureFile  _azureFile;
        private readonly IGoogleFile _googleFile;
        private readonly IS3File     _s3File;
        private readonly IWinFile    _winFile;

        public CloudFile(
            IS3File     s3File,
            IAzureFile  azureFile,
            IGoogleFile googleFile,
            IWinFile    winFile) {

            _s3File     = s3File;
            _azureFile  = azureFile;
            _googleFile = googleFile;
            _winFile    = winFile;
        }

        /// <summary>
        /// Copy routes on the source only, so one backend handles both names.
        /// </summary>
        public void Copy(string sourceFileName, string destFileName, bool overwrite) {
            IFile file = Route(sourceFileName);
            file.Copy(sourceFileName, destFileName, overwrite);
        }

        /// <summary>
        /// Routed on the source, which for a download is the remote side.
        /// </summary>
        public void Download(string sourceFileName, string destFileName, bool overwrite) {
            IFile file = Route(sourceFileName);
            file.Download(sourceFileName, destFileName, overwrite);
        }

        /// <summary>
        /// Routes on destFileName: uploading a local file to an S3 path selects the S3 backend,
        /// while a call whose destination matches no cloud check goes to the Win backend.
        /// </summary>
        public void Upload(string sourceFileName, string destFileName, bool overwrite) {
            IFile file = Route(destFileName);
            file.Upload(sourceFileName, destFileName, overwrite);
        }

        public Stream CreateWriteFileStream(string path) {
            IFile file = Route(path);
            return file.CreateWriteFileStream(path);
        }

        public Stream OpenReadFileStream(string path) {
            IFile file = Route(path);
            return file.OpenReadFileStream(path);
        }

        public bool Exists(string path) {
            IFile file = Route(path);
            return file.Exists(path);
        }

        public void Delete(string path) {
            IFile file = Route(path);
            file.Delete(path);
        }

        public FileAttributes GetAttributes(string fileName) {
            IFile file = Route(fileName);
            return file.GetAttributes(fileName);
        }

        public void SetAttributes(string fileName, FileAttributes fileAttributes) {
            IFile file = Route(fileName);
            file.SetAttributes(fileName, fileAttributes);
        }

        public FsFileInfo GetInfo(string fileName) {
            IFile file = Route(fileName);
            return file.GetInfo(fileName);
        }

        public byte[] ReadAllBytes(string path) {
            IFile file = Route(path);
            return file.ReadAllBytes(path);
        }

        public string ReadAllText(string path) {
            IFile file = Route(path);
            return file.ReadAllText(path);
        }

        public string ReadAllText(string path, Encoding encoding) {
            IFile file = Route(path);
            return file.ReadAllText(path, encoding);
        }

        public void WriteAllBytes(string path, byte[] bytes) {
            IFile file = Route(path);
            file.WriteAllBytes(path, bytes);
        }

        public void WriteAllText(string path, string contents) {
            IFile file = Route(path);
            file.WriteAllText(path, contents);
        }

        public void WriteAllText(string path, string contents, Encoding encoding) {
            IFile file = Route(path);
            file.WriteAllText(path, contents, encoding);
        }

        /// <summary>
        /// Thin entry points that forward to BenchmarkUpload and BenchmarkDownload with the same
        /// arguments.
        /// </summary>
        public void BenchUpload(string path, int runs, string sizes) {
            BenchmarkUpload(path, runs, sizes);
        }

        public void BenchDownload(string path, int runs, string sizes) {
            BenchmarkDownload(path, runs, sizes);
        }

        /// <summary>
        /// Each overload configures its one backend; configuration may be null and is passed on
        /// unchanged.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration configuration = null) {
            _s3File.Credentials(credential, configuration);
        }

        public void Credentials(AzureCredential credential, AzureConfiguration configuration = null) {
            _azureFile.Credentials(credential, configuration);
        }

        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null) {
            _googleFile.Credentials(credential, configuration);
        }

        /// <summary>
        /// Same order as the other routers: S3, then Azure, then Google, otherwise the local Win
        /// file backend.
        /// </summary>
        private IFile Route(string path) {

            if (S3Util.IsS3(path)) {
                return _s3File;
            }

            if (AzureUtil.IsAzure(path)) {
                return _azureFile;
            }

            if (GoogleUtil.IsGoogle(path)) {
                return _googleFile;
            }

            return _winFile;
        }


        // ----------------------------------------------------------------
        // ----------------------------------------------------------------
        // --- Benchmarking               ---------------------------------
        // ----------------------------------------------------------------
        public void BenchmarkUpload(string path, int runs, string sizes) {

            // Zero or negative run counts become 3, so every size gets at least one timing and the
            // average below always has values.
            if (runs<=0) {
                runs = 3;
            }

            // A null or empty list gets the default sizes in MB; the same string is echoed in the
            // report.
            if (String.IsNullOrEmpty(sizes)) {
                sizes = "1,2,4,8,16,32,64";
            }

            // Parsing happens before any folder work, so a non-numeric entry, such as the empty
            // token in "1,,2", throws FormatException before anything is created.
            var imageSizes = sizes.Split(',').Select(z => int.Parse(z)).ToList();

            // On Windows the folder sits under c:\windows\temp and elsewhere under the user temp
            // path; either way it is named after the runtime type, for example ...\CloudFile.
            string seed       = Path.Combine(OperatingSystem.IsWindows() ? @"c:\windows\temp" : Path.GetTempPath(), this.GetType().Name);
            string tempFolder = seed;

            // Any existing folder of that name is removed with its contents, so the generated
            // files start fresh.
            if (Directory.Exists(tempFolder)) {
                Directory.Delete(tempFolder, true);
            }

            Directory.CreateDirectory(tempFolder);

            try {
                Stopwatch totalTime = Stopwatch.StartNew();

                Stopwatch fileGenerationTime = Stopwatch.StartNew();

                // One entry per size: local file temp_<size>.txt, the size in MB and a list of
                // per-run milliseconds; for example, size 8 gives temp_8.txt.
                var bms = imageSizes
                    .Select(s => new {
                        file    = Path.Combine(tempFolder, $"temp_{s}.txt"),
                        size    = s,
                        results = new List<long>()
                    })
                    .ToList();

                // File generation is timed separately and reported as FileGen; it also counts
                // toward the total.
                bms.ForEach(f => GenerateRandomFile(f.file, f.size));
                fileGenerationTime.Stop();
            
                foreach (var bm in bms) {
                    for (int i = 0; i < runs; i += 1) {
                        Stopwatch stopwatch = Stopwatch.StartNew();

                        string sourceFileName = bm.file;
                        // Target is built with CPath from path and the local file name, for
                        // example temp_8.txt under path.
                        string destFileName   = CPath.Combine(path, CPath.GetFileName(bm.file));

                        Upload(sourceFileName, destFileName, true);

                        // The stopwatch stops before Delete, so only the upload itself is timed;
                        // the remote copy is removed after each run.
                        stopwatch.Stop();
                        bm.results.Add(stopwatch.ElapsedMilliseconds);

                        Delete(destFileName);
                    }
                }

                totalTime.Stop();

                var sb = new StringBuilder();
                sb.AppendLine("");
                sb.AppendLine("---------------------------------------------------------------------------");
                sb.AppendLine("Report - Upload");
                sb.AppendLine($"path   :{path}");
                sb.AppendLine($"runs   :{runs}");
                sb.AppendLine($"sizes  :{sizes}");

                sb.AppendLine($"FileGen:{FormatTime(fileGenerationTime.ElapsedMilliseconds)}");

                foreach (var bm in bms) {
                    sb.AppendLine($"Size: {bm.size}Mb");
                    for (int i = 0; i < bm.results.Count; i += 1) {
                        sb.AppendLine($"   Iteration:{i} Time:{FormatTime(bm.results[i])}");
                    }

                    // Averages the runs as a double; for example, runs of 1800, 2000 and 2200 ms
                    // give 2000.
                    double avg = bm.results.AsQueryable().Average();
                    sb.AppendLine($"   Average Duration :{FormatTime(avg)}");
                    // Throughput divides size by the average ms and scales to seconds: 8 MB over
                    // 2000 ms gives 8/2000*1000 = 4 MB/s, and Mbps multiplies by 8 more, giving
                    // 32. Because avg is a double, the division is not integer division.
                    sb.AppendLine($"   Average MB/s     :{(bm.size/avg*1000).ToString("N4")}");   // Mb / Time
                    sb.AppendLine($"   Average Mbps     :{(bm.size/avg * 8 * 1000).ToString("N4")}"); // Mb / Time
                }

                sb.AppendLine($"Total:{FormatTime(totalTime.ElapsedMilliseconds)}");
                sb.AppendLine("---------------------------------------------------------------------------");

                Console.WriteLine(sb.ToString());
            }
            finally {
                // Runs on success or failure, so the local temp folder is removed even if an
                // upload throws.
                if (Directory.Exists(tempFolder)) {
                    Directory.Delete(tempFolder, true);
                }
            }
        }

        public void BenchmarkDownload(string path, int runs, string sizes) {
            if (runs <= 0) {
                runs = 3;
            }

            if (String.IsNullOrEmpty(sizes)) {
                sizes = "1,2,4,8,16,32,64";
            }

            var imageSizes = sizes.Split(',').Select(z => int.Parse(z)).ToList();

            string seed       = Path.Combine(OperatingSystem.IsWindows() ? @"c:\windows\temp" : Path.GetTempPath(), this.GetType().Name);
            string tempFolder = seed;

            if (Directory.Exists(tempFolder)) {
                Directory.Delete(tempFolder, true);
            }

            Directory.CreateDirectory(tempFolder);

            // Built before the try block, unlike in BenchmarkUpload, so the finally block can walk
            // the list to remove uploaded copies.
            var bms = imageSizes
                    .Select(s => new {
                        file    = Path.Combine(tempFolder, $"temp_{s}.txt"),
                        size    = s,
                        results = new List<long>()
                    })
                    .ToList();

            try {
                Stopwatch totalTime = Stopwatch.StartNew();
                
                Stopwatch fileGenerationTime = Stopwatch.StartNew();
                bms.ForEach(f => GenerateRandomFile(f.file, f.size));
                fileGenerationTime.Stop();

                // Each file is uploaded once up front; this time is reported as Upload and is not
                // part of the per-run download timings.
                Stopwatch uploadTime = Stopwatch.StartNew();

                foreach (var bm in bms) {
                    string sourceFileName = bm.file;
                    string destFileName   = CPath.Combine(path, CPath.GetFileName(bm.file));

                    Upload(sourceFileName, destFileName, true);
                }

                uploadTime.Stop();
            
                foreach (var bm in bms) {
                    for (int i = 0; i < runs; i += 1) {
                        Stopwatch stopwatch = Stopwatch.StartNew();

                        // Downloads back into the same local file name with overwrite true. The
                        // local copy is deleted after each run, and that Delete routes on the
                        // local path.
                        string sourceFileName = CPath.Combine(path, CPath.GetFileName(bm.file));
                        string destFileName   = bm.file;

                        Download(sourceFileName, destFileName, true);

                        // Only the download is timed; the delete falls outside the stopwatch.
                        stopwatch.Stop();
                        bm.results.Add(stopwatch.ElapsedMilliseconds);

                        Delete(destFileName);
                    }
                }

                totalTime.Stop();

                var sb = new StringBuilder();
                sb.AppendLine("");
                sb.AppendLine("---------------------------------------------------------------------------");
                sb.AppendLine("Report - Download");
                sb.AppendLine($"path   :{path}");
                sb.AppendLine($"runs   :{runs}");
                sb.AppendLine($"sizes  :{sizes}");

                sb.AppendLine($"FileGen:{FormatTime(fileGenerationTime.ElapsedMilliseconds)}");
                sb.AppendLine($"Upload :{FormatTime(uploadTime.ElapsedMilliseconds)}");

                foreach (var bm in bms) {
                    sb.AppendLine($"Size: {bm.size}Mb");
                    for (int i = 0; i < bm.results.Count; i += 1) {
                        sb.AppendLine($"   Iteration:{i} Time:{FormatTime(bm.results[i])}");
                    }

                    double avg = bm.results.AsQueryable().Average();
                    sb.AppendLine($"   Average Duration :{FormatTime(avg)}");
                    sb.AppendLine($"   Average MB/s     :{(bm.size/avg*1000).ToString("N4")}");
                    sb.AppendLine($"   Average Mbps     :{(bm.size/avg * 8 * 1000).ToString("N4")}");
                }

                sb.AppendLine($"Total:{FormatTime(totalTime.ElapsedMilliseconds)}");
                sb.AppendLine("---------------------------------------------------------------------------");

                Console.WriteLine(sb.ToString());
            }
            finally {
                // Remote copies are deleted only when Exists reports them, so sizes whose upload
                // never happened do not make cleanup fail.
                foreach (var bm in bms) {
                    string destFileName   = CPath.Combine(path, CPath.GetFileName(bm.file));
                    if (Exists(destFileName)) {
                        Delete(destFileName);
                    }
                }

                if (Directory.Exists(tempFolder)) {
                    Directory.Delete(tempFolder, true);
                }
            }
        }

        // ----------------------------------------------------------------
        // ----------------------------------------------------------------
        // --- Tuning                     ---------------------------------
        // ----------------------------------------------------------------
        public void TuneUpload(string path, int runs, int fileSize, string concurrencies, string transferSizes) {
            // Tuning is entirely delegated to the backend chosen from path; no local files are
            // made here.
            Route(path).TuneUpload(path, runs, fileSize, concurrencies, transferSizes);
        }

        public void TuneDownload(string path, int runs, int fileSize, string concurrencies, string transferSizes) {
            Route(path).TuneDownload(path, runs, fileSize, concurrencies, transferSizes);
        }

        /// <summary>
        /// Converts milliseconds to seconds with two decimals in the current culture; for example,
        /// 1500 gives "1.50s".
        /// </summary>
        internal static string FormatTime(long ms) {
            return (ms/1000f).ToString("n2") + "s";
        }

        /// <summary>
        /// Overload for averages; 2000.0 gives "2.00s".
        /// </summary>
        internal static string FormatTime(double ms) {
            return (ms/1000).ToString("n2") + "s";
        }

        /// <summary>
        /// Allocates sizeInMb * 1,048,576 bytes in memory at once, fills them with unseeded Random
        /// bytes and writes them, replacing any existing file; for example, 64 gives 67,108,864
        /// bytes.
        /// </summary>
        internal static void GenerateRandomFile(string file, int sizeInMb) {
            byte[] data  = new byte[sizeInMb * 1024 * 1024];

            var    rand  = new Random();
            rand.NextBytes(data);
   
            File.WriteAllBytes(file, data);
        }
    }
}
