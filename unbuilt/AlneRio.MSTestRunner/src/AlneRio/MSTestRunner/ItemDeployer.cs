using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace AlneRio.MSTestRunner {
    /// <summary>
    /// Copies test deployment items into the deployment directory.
    /// </summary>
    public class ItemDeployer : IDisposable {

        /// <summary>
        /// Constructs a new item deployer with no source directories.
        /// Source directories will be located at runtime.
        /// </summary>
        protected ItemDeployer(string deploymentDirectory) : this(null, deploymentDirectory) {
        }

        /// <summary>
        /// Constructs a new item deployer with a fixed set of source directories.
        /// </summary>
        public ItemDeployer(IList<string> sourceDirectories, string deploymentDirectory) {
            this.sourceDirectories = sourceDirectories;
            this.deploymentDirectory = deploymentDirectory;
            DeployedFiles = new List<string>();
        }

        IList<string> sourceDirectories;

        /// <summary>
        /// Specifies the list of recognized source directories.
        /// Returns a fixed list or a list based on runtime information.
        /// </summary>
        protected virtual IList<string> SourceDirectories {
            get { return sourceDirectories;}
        }

        string deploymentDirectory;

        /// <summary>
        /// Returns a list of all of the deployed files. These files will be removed if the item deployer is disposed.
        /// </summary>
        public IList<string> DeployedFiles { get; private set; }

        /// <summary>
        /// Clean up deployed files.
        /// </summary>
        public void Dispose() {
            foreach (string deployedFile in DeployedFiles) {
                try {
                    File.Delete(deployedFile);
                } catch (Exception ex) {
                    new DefaultTraceListener().WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Attempts to deploy a test item.
        /// </summary>
        /// <param name="path">The path of a source file containing environment variables to be expanded.</param>
        /// <param name="outputDirectory">The target directory relative to the deployment directory.</param>
        /// <param name="errorMessage"></param>
        /// <returns>
        /// Returns <see langword="true"/> if the item is successfully deployed or if the item is already correctly deployed, otherwise <see langword="false"/>.
        /// </returns>
        public bool TryDeployItem(string path, string outputDirectory, out string errorMessage) {
            // If necessary, expand any environment variables.
            string expandedPath = Environment.ExpandEnvironmentVariables(path);

            // If file could not be found, display an error. This is a major problem because tests will not even run!
            // Assume deployment scheme maintains directory structure, at least for dependent files.
            string sourceFileName = findFile(expandedPath);
            if (sourceFileName == null) {
                errorMessage = string.Format("Deployment item issue. Could not find file '{0}'.", expandedPath);
                return false;
            }

            // Compute path of existing output.
            string parentDirectory = deploymentDirectory;
            if (outputDirectory != null) {
                parentDirectory = Path.Combine(parentDirectory, outputDirectory);
            }
            string fileName = Path.GetFileName(expandedPath);
            // Only the file name of the item is kept, so a path like "Data\a.txt" lands directly
            // in the output directory as "a.txt".
            string destinationFileName = Path.Combine(parentDirectory, fileName);

            // Prevent tests from changing the source by copying to output if the targets differ.
            if (sourceFileName.ToLowerInvariant() != destinationFileName.ToLowerInvariant()) {

                // Avoid duplicate copy.
                string key = destinationFileName.ToLowerInvariant();
                if (!DeployedFiles.Contains(key)) {

                    try {
                        // We'll push to the output directory because getting tests to execute in place is problematic.

                        // Make sure target directory exists because it may be specified by the client.
                        Directory.CreateDirectory(parentDirectory);

                        // Push file to output.
                        File.Copy(sourceFileName, destinationFileName, true);

                        // Make sure that file is writeable in case test attempts to write to it.
                        FileInfo fileInfo = new FileInfo(destinationFileName);
                        if (fileInfo.IsReadOnly) {
                            fileInfo.IsReadOnly = false;
                        }
                    } catch (Exception ex) {
                        errorMessage = string.Format("Deployment item issue. Could not copy '{0}' to '{1}'. {2}: {3}", sourceFileName, destinationFileName, ex.GetType().FullName, ex.Message);
                        return false;
                    }
                    // Record deployment.
                    DeployedFiles.Add(key);
                }
            }
            errorMessage = null;
            return true;
        }

        string findFile(string path) {
            foreach (string dir in SourceDirectories) {
                // A rooted path makes Path.Combine ignore dir, so absolute items are checked once
                // per source directory at the same location.
                string filename = Path.Combine(dir, path);
                if (File.Exists(filename)) {
                    return filename;
                }
            }
            return null;
        }
    }
}
