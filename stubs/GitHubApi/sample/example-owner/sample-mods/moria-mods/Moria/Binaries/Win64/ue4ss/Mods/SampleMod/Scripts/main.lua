-- Sample mod script
print("[SampleMod] loaded")
