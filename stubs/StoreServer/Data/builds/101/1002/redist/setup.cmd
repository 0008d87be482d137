@rem Stand-in for the store's server: test game build data.
@exit 0
