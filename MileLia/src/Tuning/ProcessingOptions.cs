/*
 * Internal holder for an enabled flag and scale factor behind unvalidated getters and setters;
 * both start false and 0.0 until set.
 */
namespace Tuning {
    internal class ProcessingOptions {
        public bool GetEnabled() {
            return _enabled;
        }

        public void SetEnabled(bool e) {
            _enabled = e;
        }

        public double GetScaleFactor() {
            return _scaleFactor;
        }

        public void SetScaleFactor(double e) {
            _scaleFactor = e;
        }

        private bool _enabled;

        private double _scaleFactor;
    }
}
