# Stand-in for the app's own script, which is not part of this project:
# writes each argument it received, one a line, to received.txt beside itself.
import os, sys

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "received.txt"), "w", encoding="utf-8") as f:
    f.writelines(a + "\n" for a in sys.argv[1:])
