<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="release" />
  <xsl:param name="builder" />
  <xsl:template match="/Version">
    <Version release="{$release}" builder="{$builder}" />
  </xsl:template>
</xsl:stylesheet>
