@rem Stand-in for the store's server: test game build data.
@echo Small Saga is running %*
