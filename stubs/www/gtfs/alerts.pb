

2.0"2026.12Š
alert-100-detour*v
ÀËïØÀåÚ*100**10030
8R

Route 100 detourZ=
;
9Stop Fredericksburg & Babcock is closed for construction.