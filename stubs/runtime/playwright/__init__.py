"""Stand-in for the playwright package in the Python runtime: see __main__.py."""
