"""Stand-in for `python -m playwright install chromium`. No browser can be downloaded here, so it makes
the chromium folder under PLAYWRIGHT_BROWSERS_PATH that the launcher looks for; anything else fails."""
import os
import sys

if sys.argv[1:] != ["install", "chromium"]:
    sys.exit("playwright stand-in: only 'install chromium' is supported")
folder = os.path.join(os.environ["PLAYWRIGHT_BROWSERS_PATH"], "chromium-stand-in")
os.makedirs(folder, exist_ok=True)
print("chromium is in " + folder)
