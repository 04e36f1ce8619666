/*
 * Decides whether a test's categories let it run and, when they don't, builds the reason shown for
 * it. A non-null include list wins outright: the test runs only if one of its categories equals a
 * listed name, and the exclude list is not consulted. Otherwise a non-null exclude list rejects
 * any test that carries a listed category. With both lists null, every test runs.
 */
using System.Collections.Generic;

namespace AlneRio.MSTestRunner {
    class CategoryFilter {
        readonly string[] includeCategories, excludeCategories;

        public CategoryFilter(string[] includeCategories, string[] excludeCategories) {
            this.includeCategories = includeCategories;
            this.excludeCategories = excludeCategories;
        }

        internal bool Include(ICollection<string> testCategories, out string message) {
            // VSTS Server Based Reporting integration makes use of the TestCategory attribute by default.

            // Support explicit categories.
            if (includeCategories != null) {
                // Matching uses exact, case-sensitive string equality; an empty include array
                // matches nothing and so excludes every test.
                foreach (string includeCategory in includeCategories) {
                    foreach (string testCategory in testCategories) {
                        if (testCategory == includeCategory) {
                            message = null;
                            return true;
                        }
                    }
                }
                message = createIncludeMessage(includeCategories);
                return false;
            }
            if (excludeCategories != null) {
                foreach (string excludeCategory in excludeCategories) {
                    foreach (string testCategory in testCategories) {
                        if (testCategory == excludeCategory) {
                            message = createExcludeMessage(testCategory);
                            return false;
                        }
                    }
                }
                message = null;
                return true;
            }

            // By default all tests included.
            message = null;
            return true;
        }

        /// <summary>
        /// Joins the names with commas and puts 'or' before the last: ['A', 'B', 'C'] gives
        /// "Excluding test outside categories 'A', 'B' or 'C'." and ['A'] gives "Excluding test
        /// outside category 'A'."
        /// </summary>
        static string createIncludeMessage(string[] categories) {
            string message = "Excluding test outside ";
            message += categories.Length > 1 ? "categories" : "category";
            message += " ";
            for (int i = 0; i < categories.Length; i++) {
                if (i > 0) {
                    message += i < categories.Length - 1 ? ", " : " or ";
                }
                message += "'" + categories[i] + "'";
            }
            message += ".";
            return message;
        }

        static string createExcludeMessage(string category) {
            return string.Format("Excluding test in category '{0}'.", category);
        }
    }
}
