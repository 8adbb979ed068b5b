{"algorithm": "ES256", "keyId": "sample-key", "signature": "5Z62VCNlnIP3w2sVdFJXpysKt0KQcwxTo/VTLVVtWxa883OqFG8rRZP4uur9apsVlJeBhTFq4DRO1gilViZbaQ=="}
