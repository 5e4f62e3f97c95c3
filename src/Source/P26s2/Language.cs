namespace P26s2 { static class Language { } }
