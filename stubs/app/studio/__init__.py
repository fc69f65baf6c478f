"""Stand-in for the studio web app's package: see server.py."""
